/*
 * Parses a Terminal message from a Service&Mfg payload: a DML flag byte, a message number, a total
 * count, then one character per byte.
 */
using System;
using System.Collections.Generic;

namespace BelsaLio.Communication.USBData
{
    public class USBTerminalMessage
    {
        public bool IsDMLMessage { get; set; }
        public bool IsValidMessage { get; private set; }
        public UInt32 MessageNumber { get; set; }
        public UInt32 TotalMessages { get; set; }
        public List<char> MessagePayload { get; private set; }

        public USBTerminalMessage()
        {
            IsDMLMessage = false;
            IsValidMessage = false;
            MessageNumber = 0;
            TotalMessages = 0;
            MessagePayload = new List<char>();
        }
        
        /// <summary>
        /// Needs the three header bytes; the DML flag is set only by 0x01, both counts come from
        /// one byte so they stay within 0 to 255 on this path, and characters are appended to any
        /// already present.
        /// </summary>
        public void loadMessageFromBytes(List<byte> byteList)
        {
            if (byteList.Count >= 3)
            {
                this.IsDMLMessage = (byteList[0] == 0x01);
                this.MessageNumber = byteList[1];
                this.TotalMessages = byteList[2];
                this.IsValidMessage = true;

                for(int byteNdx = 3; byteNdx < byteList.Count; byteNdx++)
                {
                    this.MessagePayload.Add((char)byteList[byteNdx]);
                }
            }
            else
            {
                this.IsValidMessage = false;
            }
        }
    }
}
