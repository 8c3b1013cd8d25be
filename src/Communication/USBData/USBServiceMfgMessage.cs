/*
 * Represents the middle protocol layer: a type byte and a direction byte wrapping either a
 * Terminal or a BelsaLio payload. The two load overloads parse received report data, while the
 * other two loaders build an outgoing message from a Terminal or BelsaLio message and mark it as
 * not from the device.
 */
using System.Collections.Generic;

namespace BelsaLio.Communication.USBData
{
    /// <summary>
    /// Type codes are BelsaLio 0, Terminal 1 and StressTest 0x20; Undefined 0xff marks a message
    /// not yet loaded.
    /// </summary>
    public enum UsbServiceMfgMessageType { BelsaLio = 0, Terminal = 1, StressTest = 0x20, Undefined = 0xff };

    public class USBServiceMfgMessage
    {
        public UsbServiceMfgMessageType MessageType { get; set; }
        public bool IsMessageFromDevice { get; set; }
        public bool IsValidMessage { get; private set; }
        public List<byte> MessageData { get; private set; }

        public USBServiceMfgMessage()
        {
            this.MessageType = UsbServiceMfgMessageType.Undefined;
            this.IsMessageFromDevice = false;
            this.IsValidMessage = false;
            this.MessageData = new List<byte>();
        }
        
        /// <summary>
        /// Needs at least the type and direction bytes; the direction counts as from-device only
        /// when it is exactly 0x01. Data bytes are appended without clearing earlier ones.
        /// </summary>
        public void loadMessageFromDataReportBytes(List<byte> byteList)
        {
            if (byteList.Count >= 2)
            {
                this.MessageType = (UsbServiceMfgMessageType)byteList[0];
                this.IsMessageFromDevice = (byteList[1]==0x01);
                this.IsValidMessage = true;

                for(int byteNdx = 2; byteNdx < byteList.Count; byteNdx++)
                {
                    this.MessageData.Add(byteList[byteNdx]);
                }
            }
            else
            {
                this.IsValidMessage = false;
            }
        }

        /// <summary>
        /// Same parsing as the list overload, for the byte array the receive thread produces.
        /// </summary>
        public void loadMessageFromDataReportBytes(byte[] byteList)
        {
            if (byteList.Length >= 2)
            {
                this.MessageType = (UsbServiceMfgMessageType)byteList[0];
                this.IsMessageFromDevice = (byteList[1] == 0x01);
                this.IsValidMessage = true;

                for (int byteNdx = 2; byteNdx < byteList.Length; byteNdx++)
                {
                    this.MessageData.Add(byteList[byteNdx]);
                }
            }
            else
            {
                this.IsValidMessage = false;
            }
        }

        /// <summary>
        /// Writes a three-byte header of DML flag, message number and total count, then the
        /// payload. Both counts are narrowed to their low byte, so a MessageNumber of 300 is sent
        /// as 44, and each character keeps only its low eight bits.
        /// </summary>
        public void loadMessageDataFromTerminalMessage(USBTerminalMessage message)
        {
            this.MessageData.Clear();

            this.MessageData.Add(message.IsDMLMessage ? (byte)0x01 : (byte)0x00);
            this.MessageData.Add((byte)message.MessageNumber);
            this.MessageData.Add((byte)message.TotalMessages);

            foreach (char ch in message.MessagePayload)
            {
                this.MessageData.Add((byte)ch);
            }

            this.MessageType = UsbServiceMfgMessageType.Terminal;
            this.IsMessageFromDevice = false;
            this.IsValidMessage = true;
        }

        /// <summary>
        /// Each payload character is cast to byte, keeping only its low eight bits.
        /// </summary>
        public void loadMessageDataFromBelsaLioMessage(USBBelsaLioMessage message)
        {
            this.MessageData.Clear();

            // The BelsaLio type goes first in the data so that the receiving side can read it from
            // byte 0.
            this.MessageData.Add((byte)message.MessageType);

            foreach (char ch in message.MessagePayload)
            {
                this.MessageData.Add((byte)ch);
            }

            this.MessageType = UsbServiceMfgMessageType.BelsaLio;
            this.IsMessageFromDevice = false;
            this.IsValidMessage = true;
        }
    }
}
