using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelsaLio.Communication.USBData;
using BelsaLio.HIDDriver;

namespace BelsaLio.Updater
{
    /// <summary>
    /// The first byte of a bootloader request and of its answer.
    /// </summary>
    public enum BootloaderCommand { GetVersion = 1, EraseFlash, WriteBlock, Reset };

    /// <summary>
    /// Talks to a device in bootloader mode in framed reports: a DataToDevice request holds the
    /// command and its payload, the DataFromDevice answer the command, a status (0 is ok) and its
    /// payload. No report is longer than 64 bytes.
    /// </summary>
    public class BootloaderCommWrapper
    {
        // 64-byte report less the 4-byte header, the command and the 4-byte block offset.
        private const int BLOCK_SIZE = 55;
        private const int ANSWER_TIMEOUT_MS = 1000;

        private HidStream stream_;
        private volatile int writePercentComplete_;

        //--------------------------------------------------------------------------------------
        public bool ConnectToDevice(int vendorID, int productID)
        {
            HidDevice device = new HidDeviceLoader().GetDeviceOrDefault(vendorID, productID);

            if (null == device || !device.TryOpen(out stream_))
            {
                stream_ = null;
                return false;
            }

            stream_.ReadTimeout = ANSWER_TIMEOUT_MS;
            return true;
        }

        //--------------------------------------------------------------------------------------
        public string GetBootloaderFWVersion()
        {
            List<byte> answer = SendCommand(BootloaderCommand.GetVersion, new byte[0]);
            return (null == answer) ? string.Empty : Encoding.ASCII.GetString(answer.ToArray());
        }

        //--------------------------------------------------------------------------------------
        public bool EraseFlash()
        {
            return null != SendCommand(BootloaderCommand.EraseFlash, new byte[0]);
        }

        //--------------------------------------------------------------------------------------
        public bool WriteFile(string fileName)
        {
            writePercentComplete_ = 0;
            byte[] data;

            try
            {
                data = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                return false;
            }

            for (int offset = 0; offset < data.Length; offset += BLOCK_SIZE)
            {
                // The block's offset goes first, most significant byte first.
                List<byte> payload = new List<byte> { (byte)(offset >> 24), (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset };
                payload.AddRange(data.Skip(offset).Take(BLOCK_SIZE));

                if (null == SendCommand(BootloaderCommand.WriteBlock, payload))
                {
                    return false;
                }

                writePercentComplete_ = (int)((offset + payload.Count - 4) * 100L / data.Length);
            }

            writePercentComplete_ = 100;
            return true;
        }

        //--------------------------------------------------------------------------------------
        public int GetWritePercentComplete()
        {
            return writePercentComplete_;
        }

        //--------------------------------------------------------------------------------------
        public bool ResetDevice()
        {
            return null != SendCommand(BootloaderCommand.Reset, new byte[0]);
        }

        //--------------------------------------------------------------------------------------
        public void DisconnectFromDevice()
        {
            if (null != stream_)
            {
                stream_.Close();
                stream_ = null;
            }
        }

        //--------------------------------------------------------------------------------------
        /// <summary>
        /// Sends one request and gives the payload of its answer, or null when no good answer
        /// comes within the timeout.
        /// </summary>
        private List<byte> SendCommand(BootloaderCommand command, IEnumerable<byte> payload)
        {
            if (null == stream_)
            {
                return null;
            }

            USBDataReport request = new USBDataReport();
            request.ReportType = UsbReportType.DataToDevice;
            request.ReportData.Add((byte)command);
            request.ReportData.AddRange(payload);
            request.ReportLength = (ushort)request.ReportData.Count;

            try
            {
                stream_.Write(request.ReportAsByteArray);
                byte[] answer = stream_.Read();
                int answerLength = (answer.Length < 4) ? 0 : (answer[2] << 8) + answer[3];

                // Type, filler and length, then the command, its status and the payload.
                if (2 <= answerLength && answerLength <= answer.Length - 4 &&
                    UsbReportType.DataFromDevice == (UsbReportType)answer[0] && (byte)command == answer[4] && 0 == answer[5])
                {
                    return answer.Skip(6).Take(answerLength - 2).ToList();
                }
            }
            catch (Exception)
            {
                // A device that is gone or does not answer in time fails the request.
            }

            return null;
        }
    }
}
