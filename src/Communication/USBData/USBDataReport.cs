/*
 * Models one USB report as a type, a declared length and a data list, builds the wire form sent to
 * the device and gives hex and character views for logging. loadReportDataFromServiceMfgMessage
 * fills data and length from a Service&Mfg message, while the type is set separately by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaLio.Communication.USBData;

namespace BelsaLio.Communication.USBData
{
    /// <summary>
    /// Values 0 through 4 in declared order; the value is written as the first report byte.
    /// </summary>
    public enum UsbReportType { Undefined = 0, DataToDevice, DataFromDevice, DebugToDevice, DebugFromDevice };

    public class USBDataReport
    {
        public UsbReportType ReportType {get; set; }
        public ushort ReportLength { get; set; }
        public List<byte> ReportData { get; private set; }

        public USBDataReport()
        {
            ReportType = UsbReportType.Undefined;
            ReportLength = 0;
            ReportData = new List<byte>();
        }

        public override string ToString()
        {
            return string.Format("Report: Type '{0}', Length '{1}', Data '{2}'", ReportType.ToString(), ReportLength, ReportDataAsHexBytes); 
        }

        
        /// <summary>
        /// Layout is type, a zero filler, ReportLength big-endian, then the data; a length of 300
        /// (0x012C) is written as 0x01 then 0x2C. The header uses ReportLength, not
        /// ReportData.Count, so the two must be kept in step.
        /// </summary>
        public byte[] ReportAsByteArray
        {
            get
            {
                List<byte> fileBytes = new List<byte>();

                fileBytes.Add((byte)ReportType);     // Report Type
                fileBytes.Add((byte)0);              // Filler
                fileBytes.Add((byte)((this.ReportLength>>8) & 0xff));  // message length, MSB
                fileBytes.Add((byte)(this.ReportLength & 0xff));      // message length, LSB
                foreach(byte b in this.ReportData)
                {
                    fileBytes.Add(b);
                }

                return fileBytes.ToArray();
            }
        }

        /// <summary>
        /// A new array on each call, so changing it leaves ReportData untouched.
        /// </summary>
        public byte[] ReportDataAsByteArray
        {
            get
            {
                List<byte> fileBytes = new List<byte>();

                foreach (byte b in this.ReportData)
                {
                    fileBytes.Add(b);
                }

                return fileBytes.ToArray();
            }
        }

        /// <summary>
        /// Each byte becomes 0x plus two lowercase hex digits and a trailing space, so bytes 10 and
        /// 255 give "0x0a 0xff ".
        /// </summary>
        public string ReportDataAsHexBytes
        {
            get
            {
                string reportHexBytes = string.Empty;
                foreach(byte b in ReportData)
                {
                    reportHexBytes += string.Format("0x{0,2:x2} ", b);
                }

                return reportHexBytes;
            }
        }

        public string ReportDataAsCharacters
        {
            get
            {
                string reportDataChars = string.Empty;
                foreach (byte b in ReportData)
                {
                    reportDataChars += ((char)b).ToString();
                }

                return reportDataChars;
            }
        }

        /// <summary>
        /// Data becomes the Service&amp;Mfg type byte, a direction byte of 1 or 0, then the message
        /// data, the layout loadMessageFromDataReportBytes reads back. Earlier data is cleared
        /// first, and the length is the count cast to ushort, so counts above 65535 wrap.
        /// </summary>
        public void loadReportDataFromServiceMfgMessage(USBServiceMfgMessage message)
        {
            ReportData.Clear();

            ReportData.Add((byte)message.MessageType);
            ReportData.Add(message.IsMessageFromDevice ? (byte)1 : (byte)0);

            foreach (byte b in message.MessageData)
            {
                ReportData.Add(b);
            }

            this.ReportLength = (ushort)ReportData.Count();
        }

    }
}
