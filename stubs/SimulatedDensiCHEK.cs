// STAND-IN for the DensiCHEK itself: no device can be had on the machines this project is built
// and tested on. DENSICHEK_STANDIN lists the attached devices by serial number, separated by
// commas, each optionally ":bootloader" or ":massstorage" for the mode it starts in.
// DENSICHEK_STANDIN_DIR (by default densichek-standin in the temporary folder) holds, for each
// device, its program memory <serial>/flash.bin and its file system <serial>/storage/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BelsaLio.Communication.USBData;
using BelsaLio.Updater;
using BelsaLio.Utilities;

namespace BelsaLio.HIDDriver.Platform
{
    public enum SimulatedMode { Normal, Bootloader, MassStorage };

    public class SimulatedDensiCHEK
    {
        public const string VOLUME_LABEL = "DENSICHEK";
        private const string BOOTLOADER_VERSION = "BL 2.1";
        private static readonly byte[] FIRMWARE_VERSION = { 1, 2, 0, 7 };

        private static readonly object attachedLock_ = new object();
        private static string attachedSetting_;
        private static List<SimulatedDensiCHEK> attached_;

        private readonly object lock_ = new object();
        private readonly string folder_;
        private SimulatedMode mode_;

        public string SerialNumber { get; private set; }

        /// <summary>
        /// The device as it enumerates now; null while it resets.
        /// </summary>
        public HidDevice Device { get; private set; }

        public string StorageRoot { get { return Path.Combine(folder_, "storage") + Path.DirectorySeparatorChar; } }

        public bool IsVolumeMounted { get { return null != Device && SimulatedMode.MassStorage == mode_; } }

        /// <summary>
        /// The devices that DENSICHEK_STANDIN attaches, made anew whenever the setting changes.
        /// </summary>
        public static List<SimulatedDensiCHEK> Attached
        {
            get
            {
                lock (attachedLock_)
                {
                    string setting = Environment.GetEnvironmentVariable("DENSICHEK_STANDIN") ?? string.Empty;

                    if (setting != attachedSetting_)
                    {
                        string dir = Environment.GetEnvironmentVariable("DENSICHEK_STANDIN_DIR");
                        dir = string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "densichek-standin") : dir;
                        attachedSetting_ = setting;
                        attached_ = setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(entry =>
                        {
                            string[] parts = entry.Trim().Split(':');
                            SimulatedMode mode = SimulatedMode.Normal;
                            if (1 < parts.Length && !Enum.TryParse(parts[1], true, out mode))
                            {
                                throw new ArgumentException("Unknown DensiCHEK mode: " + parts[1]);
                            }
                            return new SimulatedDensiCHEK(parts[0], Path.Combine(dir, parts[0]), mode);
                        }).ToList();
                    }

                    return attached_;
                }
            }
        }

        public SimulatedDensiCHEK(string serialNumber, string folder, SimulatedMode mode)
        {
            SerialNumber = serialNumber;
            folder_ = folder;
            Directory.CreateDirectory(folder_);
            Enumerate(mode);
        }

        /// <summary>
        /// Drops off the bus at once and enumerates in the new mode about one second later.
        /// </summary>
        public void Reset(SimulatedMode mode)
        {
            lock (lock_)
            {
                Device = null;
            }

            Task.Delay(1000).ContinueWith(t => Enumerate(mode));
        }

        private void Enumerate(SimulatedMode mode)
        {
            lock (lock_)
            {
                mode_ = mode;
                if (SimulatedMode.MassStorage == mode)
                {
                    Directory.CreateDirectory(StorageRoot);
                }

                int productID = (SimulatedMode.Normal == mode) ? ZalreviaDeviceUtilities.DENSICHEK_PRODUCT_ID :
                    ((SimulatedMode.Bootloader == mode) ? ZalreviaDeviceUtilities.DENSICHEK_BOOTLOADER_PRODUCT_ID : ZalreviaDeviceUtilities.DENSICHEK_MASS_STORAGE_PRODUCT_ID);
                Device = new SimulatedHidDevice(this, productID);
            }
        }

        private void Opened(SimulatedHidStream stream)
        {
            if (SimulatedMode.Normal == mode_)
            {
                stream.Receive(BelsaLioReport(BelsaLioMessageType.DeviceName, Encoding.ASCII.GetBytes("DensiCHEK " + SerialNumber)));
                stream.Receive(BelsaLioReport(BelsaLioMessageType.Prompt, Encoding.ASCII.GetBytes("DML>")));
            }
        }

        /// <summary>
        /// Takes one report the host wrote and answers it on the same stream.
        /// </summary>
        private void Handle(SimulatedHidStream stream, byte[] report)
        {
            lock (lock_)
            {
                if (report.Length < 4)
                {
                    return;
                }

                UsbReportType reportType = (UsbReportType)report[0];
                List<byte> data = report.Skip(4).Take((report[2] << 8) + report[3]).ToList();

                if (SimulatedMode.Normal == mode_ && UsbReportType.DebugToDevice == reportType)
                {
                    USBServiceMfgMessage serviceMessage = new USBServiceMfgMessage();
                    serviceMessage.loadMessageFromDataReportBytes(data);
                    USBBelsaLioMessage message = new USBBelsaLioMessage();
                    if (UsbServiceMfgMessageType.BelsaLio == serviceMessage.MessageType)
                    {
                        message.loadMessageFromBytes(serviceMessage.MessageData);
                    }

                    switch (message.MessageType)
                    {
                        case BelsaLioMessageType.FWVerRequest:
                            stream.Receive(BelsaLioReport(BelsaLioMessageType.FWVerResponse, FIRMWARE_VERSION));
                            break;
                        case BelsaLioMessageType.ResetRequest:
                            Reset(SimulatedMode.Bootloader);
                            break;
                        case BelsaLioMessageType.MassStorageRequest:
                            Reset(SimulatedMode.MassStorage);
                            break;
                    }
                }
                else if (SimulatedMode.Bootloader == mode_ && UsbReportType.DataToDevice == reportType && 0 < data.Count)
                {
                    HandleBootloaderCommand(stream, data);
                }
            }
        }

        private void HandleBootloaderCommand(SimulatedHidStream stream, List<byte> data)
        {
            string flashFile = Path.Combine(folder_, "flash.bin");
            byte status = 0;
            byte[] payload = new byte[0];

            switch ((BootloaderCommand)data[0])
            {
                case BootloaderCommand.GetVersion:
                    payload = Encoding.ASCII.GetBytes(BOOTLOADER_VERSION);
                    break;
                case BootloaderCommand.EraseFlash:
                    File.WriteAllBytes(flashFile, new byte[0]);
                    break;
                case BootloaderCommand.WriteBlock:
                    if (data.Count < 5)
                    {
                        status = 1;
                        break;
                    }

                    using (FileStream flash = new FileStream(flashFile, FileMode.OpenOrCreate))
                    {
                        flash.Position = (data[1] << 24) + (data[2] << 16) + (data[3] << 8) + data[4];
                        flash.Write(data.ToArray(), 5, data.Count - 5);
                    }
                    break;
                case BootloaderCommand.Reset:
                    Reset(SimulatedMode.Normal);
                    break;
                default:
                    status = 1;
                    break;
            }

            USBDataReport answer = new USBDataReport();
            answer.ReportType = UsbReportType.DataFromDevice;
            answer.ReportData.Add(data[0]);
            answer.ReportData.Add(status);
            answer.ReportData.AddRange(payload);
            answer.ReportLength = (ushort)answer.ReportData.Count;
            stream.Receive(answer.ReportAsByteArray);
        }

        private static byte[] BelsaLioReport(BelsaLioMessageType messageType, byte[] payload)
        {
            USBBelsaLioMessage message = new USBBelsaLioMessage();
            message.MessageType = messageType;
            message.MessagePayload.AddRange(payload.Select(b => (char)b));
            USBServiceMfgMessage serviceMessage = new USBServiceMfgMessage();
            serviceMessage.loadMessageDataFromBelsaLioMessage(message);
            serviceMessage.IsMessageFromDevice = true;
            USBDataReport report = new USBDataReport();
            report.loadReportDataFromServiceMfgMessage(serviceMessage);
            report.ReportType = UsbReportType.DebugFromDevice;
            return report.ReportAsByteArray;
        }

        /// <summary>
        /// One enumeration of the device. It stops working once the device resets.
        /// </summary>
        private class SimulatedHidDevice : HidDevice
        {
            private readonly SimulatedDensiCHEK owner_;
            private readonly int productID_;

            public SimulatedHidDevice(SimulatedDensiCHEK owner, int productID)
            {
                owner_ = owner;
                productID_ = productID;
            }

            public override int VendorID { get { return ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID; } }
            public override int ProductID { get { return productID_; } }
            public override int ProductVersion { get { return 1; } }
            public override string SerialNumber { get { return owner_.SerialNumber; } }
            public bool IsAttached { get { return owner_.Device == this; } }

            public override bool TryOpen(out HidStream stream)
            {
                SimulatedHidStream simulatedStream = new SimulatedHidStream(this);
                stream = simulatedStream;
                if (IsAttached)
                {
                    owner_.Opened(simulatedStream);
                }
                return IsAttached;
            }

            public void Handle(SimulatedHidStream stream, byte[] report)
            {
                owner_.Handle(stream, report);
            }
        }

        private class SimulatedHidStream : HidStream
        {
            private readonly SimulatedHidDevice device_;
            private readonly BlockingCollection<byte[]> fromDevice_ = new BlockingCollection<byte[]>();
            private volatile bool isClosed_;

            public SimulatedHidStream(SimulatedHidDevice device)
            {
                device_ = device;
            }

            private bool IsOpen { get { return !isClosed_ && device_.IsAttached; } }

            /// <summary>
            /// Reports the device sent before it went away can still be read.
            /// </summary>
            public override byte[] Read()
            {
                byte[] report;
                if (fromDevice_.TryTake(out report, IsOpen ? ReadTimeout : 0))
                {
                    return report;
                }

                if (!IsOpen)
                {
                    throw new IOException("The device is not attached.");
                }

                throw new TimeoutException();
            }

            public override void Write(byte[] report)
            {
                if (!IsOpen)
                {
                    throw new IOException("The device is not attached.");
                }

                device_.Handle(this, report);
            }

            public override void Close()
            {
                isClosed_ = true;
            }

            public void Receive(byte[] report)
            {
                fromDevice_.Add(report);
            }
        }
    }
}
