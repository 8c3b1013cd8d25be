/*
 * Holds one BelsaLio message taken from a Service&Mfg message: byte 0 is the type and each
 * following byte becomes one payload character, which the getters turn back into a device name,
 * prompt text or firmware version.
 */
using System;
using System.Collections.Generic;

namespace BelsaLio.Communication.USBData
{
    /// <summary>
    /// Values run from Connected = 0 to MassStorageRequest = 6; BootLoaderReset and
    /// MassStorageReset are second names for 5 and 6 and compare equal to ResetRequest and
    /// MassStorageRequest.
    /// </summary>
    public enum BelsaLioMessageType { Connected = 0, DeviceName, Prompt, FWVerRequest, FWVerResponse, ResetRequest, MassStorageRequest, Undefined = 0xff, BootLoaderReset = ResetRequest, MassStorageReset = MassStorageRequest };

    public class USBBelsaLioMessage
    {
        public BelsaLioMessageType MessageType { get; set; }
        public bool IsValidMessage { get; private set; }
        public List<char> MessagePayload { get; private set; }

        public USBBelsaLioMessage()
        {
            this.MessageType = BelsaLioMessageType.Undefined;
            this.IsValidMessage = false;
            this.MessagePayload = new List<char>();
        }
        
        /// <summary>
        /// Any first byte is taken as the type, even one with no named value, and the message
        /// counts as valid; only an empty list is rejected. Payload characters are appended, so
        /// loading twice concatenates.
        /// </summary>
        public void loadMessageFromBytes(List<byte> byteList)
        {
            if (byteList.Count >= 1)
            {
                this.MessageType = (BelsaLioMessageType)byteList[0];
                this.IsValidMessage = true;

                for(int byteNdx = 1; byteNdx < byteList.Count; byteNdx++)
                {
                    this.MessagePayload.Add((char)byteList[byteNdx]);
                }
            }
            else
            {
                this.IsValidMessage = false;
            }
        }

        /// <summary>
        /// Returns an empty string for another type and for an empty payload alike.
        /// </summary>
        public string getDeviceName()
        {
            if (BelsaLioMessageType.DeviceName == this.MessageType)
            {
                string name = string.Empty;
                foreach(char c in this.MessagePayload)
                {
                    name += c.ToString();
                }
                return name;
            }
            else
            {
                return string.Empty;
            }
        }

        public string getPrompt()
        {
            if (BelsaLioMessageType.Prompt == this.MessageType)
            {
                string prompt = string.Empty;
                foreach (char c in this.MessagePayload)
                {
                    prompt += c.ToString();
                }
                return prompt;
            }
            else
            {
                return string.Empty;
            }
        }

        public Version getFWVersion()
        {
            if (BelsaLioMessageType.FWVerResponse == this.MessageType && this.MessagePayload.Count >= 4)
            {
                return new Version(this.MessagePayload[0], this.MessagePayload[1], this.MessagePayload[2], this.MessagePayload[3]);
            }
            else
            {
                return null;
            }
        }
    }
}
