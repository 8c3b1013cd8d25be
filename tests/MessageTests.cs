/*
 * Checks the USB message layers one at a time and then together. A BelsaLio or terminal message is
 * wrapped in a service message, which is in turn wrapped in a data report whose bytes go over HID.
 * The parsing tests feed raw byte lists and check the fields and validity that each layer reads
 * back. The routing test queues report bytes in a HidDevice subclass. Its stream hands them to the
 * reader in USBDataManager, and the test collects what the manager's two events deliver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelsaLio.Communication;
using BelsaLio.Communication.USBData;
using BelsaLio.HIDDriver;
using BelsaLio.Utilities;
using Xunit;

namespace ZalreviaFirmwareLoader.Tests
{
    public class MessageTests
    {
        [Fact]
        public void AReportIsFramedWithItsTypeAndABigEndianLength()
        {
            USBBelsaLioMessage message = new USBBelsaLioMessage();
            message.MessageType = BelsaLioMessageType.DeviceName;
            // 300 payload bytes push the length past one byte, which shows the byte order of the
            // length field.
            message.MessagePayload.AddRange(new string('n', 300));
            USBServiceMfgMessage serviceMessage = new USBServiceMfgMessage();
            serviceMessage.loadMessageDataFromBelsaLioMessage(message);
            serviceMessage.IsMessageFromDevice = true;
            USBDataReport report = new USBDataReport();
            report.loadReportDataFromServiceMfgMessage(serviceMessage);
            report.ReportType = UsbReportType.DebugFromDevice;

            byte[] bytes = report.ReportAsByteArray;
            // Byte 0 holds the report type, 4 here, and bytes 2 and 3 hold the length big-endian:
            // 0x01 * 256 + 0x2F = 303. The next three bytes are message headers, and the payload
            // starts after them.
            Assert.Equal(new byte[] { 4, 0, 0x01, 0x2F, 0, 1, 1, (byte)'n' }, bytes.Take(8).ToArray());
            // Four framing bytes plus the 303 counted by the length field, so the length leaves
            // the framing out: 300 payload bytes plus 3 header bytes.
            Assert.Equal(4 + 303, bytes.Length);
        }

        [Fact]
        public void AServiceMfgMessageReadsItsTypeAndFromDeviceFlag()
        {
            USBServiceMfgMessage fromDevice = new USBServiceMfgMessage();
            // The bytes {1, 1, 7} read as type Terminal and from the device, and everything after
            // the two header bytes becomes the data.
            fromDevice.loadMessageFromDataReportBytes(new List<byte> { 1, 1, 7 });
            Assert.True(fromDevice.IsValidMessage);
            Assert.Equal(UsbServiceMfgMessageType.Terminal, fromDevice.MessageType);
            Assert.True(fromDevice.IsMessageFromDevice);
            Assert.Equal(new List<byte> { 7 }, fromDevice.MessageData);

            USBServiceMfgMessage toDevice = new USBServiceMfgMessage();
            // Two bytes are the whole header, so the message is valid with empty data; {0, 2}
            // reads as not from the device.
            toDevice.loadMessageFromDataReportBytes(new byte[] { 0, 2 });
            Assert.True(toDevice.IsValidMessage);
            Assert.False(toDevice.IsMessageFromDevice);
            Assert.Empty(toDevice.MessageData);

            USBServiceMfgMessage tooShort = new USBServiceMfgMessage();
            // One byte is too short for the two-byte header.
            tooShort.loadMessageFromDataReportBytes(new byte[] { 0 });
            Assert.False(tooShort.IsValidMessage);
        }

        [Fact]
        public void ABelsaLioMessageGivesItsPayloadOnlyForItsOwnType()
        {
            USBBelsaLioMessage version = new USBBelsaLioMessage();
            // After the type byte, four bytes give the major, minor, build and revision parts of
            // the version.
            version.loadMessageFromBytes(new List<byte> { (byte)BelsaLioMessageType.FWVerResponse, 1, 2, 0, 7 });
            Assert.Equal(new Version(1, 2, 0, 7), version.getFWVersion());
            // The message is not a device name message, so getDeviceName returns an empty string
            // instead of reading the payload.
            Assert.Equal(string.Empty, version.getDeviceName());

            USBBelsaLioMessage shortVersion = new USBBelsaLioMessage();
            shortVersion.loadMessageFromBytes(new List<byte> { (byte)BelsaLioMessageType.FWVerResponse, 1, 2 });
            // Two version bytes instead of four give null rather than a partial version.
            Assert.Null(shortVersion.getFWVersion());

            USBBelsaLioMessage prompt = new USBBelsaLioMessage();
            prompt.loadMessageFromBytes(new List<byte> { (byte)BelsaLioMessageType.Prompt, (byte)'>' });
            Assert.Equal(">", prompt.getPrompt());
            Assert.Equal(string.Empty, prompt.getDeviceName());

            USBBelsaLioMessage empty = new USBBelsaLioMessage();
            empty.loadMessageFromBytes(new List<byte>());
            // With no type byte at all, the message is invalid.
            Assert.False(empty.IsValidMessage);
        }

        [Fact]
        public void ATerminalMessageNeedsItsThreeByteHeader()
        {
            USBTerminalMessage message = new USBTerminalMessage();
            // In the header, 1 marks a DML message, 2 is the message number and 3 is the total
            // count; the bytes after it are the payload.
            message.loadMessageFromBytes(new List<byte> { 1, 2, 3, (byte)'h', (byte)'i' });
            Assert.True(message.IsValidMessage);
            Assert.True(message.IsDMLMessage);
            Assert.Equal(2u, message.MessageNumber);
            Assert.Equal(3u, message.TotalMessages);
            Assert.Equal("hi", new string(message.MessagePayload.ToArray()));

            USBTerminalMessage headerOnly = new USBTerminalMessage();
            headerOnly.loadMessageFromBytes(new List<byte> { 0, 0, 1 });
            // A header alone is valid; a first byte of 0 makes the message not DML.
            Assert.True(headerOnly.IsValidMessage);
            Assert.False(headerOnly.IsDMLMessage);

            USBTerminalMessage tooShort = new USBTerminalMessage();
            tooShort.loadMessageFromBytes(new List<byte> { 0, 0 });
            // Two bytes fall short of the three-byte header.
            Assert.False(tooShort.IsValidMessage);
        }

        [Fact]
        public void TheDataManagerRoutesValidReportsFromTheDeviceByMessageType()
        {
            USBTerminalMessage terminal = new USBTerminalMessage();
            terminal.MessagePayload.AddRange("ok");
            USBServiceMfgMessage terminalMessage = new USBServiceMfgMessage();
            terminalMessage.loadMessageDataFromTerminalMessage(terminal);
            USBBelsaLioMessage prompt = new USBBelsaLioMessage();
            prompt.MessageType = BelsaLioMessageType.Prompt;
            USBServiceMfgMessage promptMessage = new USBServiceMfgMessage();
            promptMessage.loadMessageDataFromBelsaLioMessage(prompt);

            FakeDevice device = new FakeDevice();
            // Four reports are queued: one to the device, one cut short, a full terminal report
            // and a full prompt report. Only the last two are expected to come out, as the
            // Single() calls below check.
            device.Reports.Add(Report(UsbReportType.DebugToDevice, promptMessage));
            // Five bytes keep the four framing bytes but only one byte of the message that the
            // length field counts.
            device.Reports.Add(Report(UsbReportType.DebugFromDevice, promptMessage).Take(5).ToArray());
            device.Reports.Add(Report(UsbReportType.DebugFromDevice, terminalMessage));
            device.Reports.Add(Report(UsbReportType.DebugFromDevice, promptMessage));

            USBDataManager manager = new USBDataManager();
            List<USBTerminalMessage> terminalReceived = new List<USBTerminalMessage>();
            List<USBBelsaLioMessage> belsaLioReceived = new List<USBBelsaLioMessage>();
            manager.OnTerminalMessagesReceived += (sender, list) => terminalReceived.AddRange(list);
            manager.OnBelsaLioMessagesReceived += (sender, list) => belsaLioReceived.AddRange(list);
            manager.initializeAndStart();
            // A device that cannot be opened leaves the manager waiting for the next one.
            manager.DataDevice = new FakeDevice { CanOpen = false };
            // Setting DataDevice again hands the manager this openable device, whose stream serves
            // the queue above.
            manager.DataDevice = device;
            // Polls up to 100 times, 50 ms apart, until both events have fired at least once.
            for (int tries = 0; tries < 100 && (0 == belsaLioReceived.Count || 0 == terminalReceived.Count); tries++)
            {
                Thread.Sleep(50);
            }
            manager.terminate();

            // Single() fails if the to-device report or the cut report also produced a message.
            Assert.Equal("ok", new string(terminalReceived.Single().MessagePayload.ToArray()));
            Assert.Equal(BelsaLioMessageType.Prompt, belsaLioReceived.Single().MessageType);
        }

        private static byte[] Report(UsbReportType reportType, USBServiceMfgMessage message)
        {
            USBDataReport report = new USBDataReport();
            report.loadReportDataFromServiceMfgMessage(message);
            report.ReportType = reportType;
            return report.ReportAsByteArray;
        }

        private class FakeDevice : HidDevice
        {
            /// <summary>
            /// Shared with every stream this device opens, so reports are read in the order they
            /// were queued, whether they were added before or after the open.
            /// </summary>
            public readonly BlockingCollection<byte[]> Reports = new BlockingCollection<byte[]>();
            public bool CanOpen = true;

            /// <summary>
            /// Reports the DensiCHEK vendor ID and the normal product ID.
            /// </summary>
            public override int VendorID { get { return ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID; } }
            public override int ProductID { get { return ZalreviaDeviceUtilities.DENSICHEK_PRODUCT_ID; } }
            public override int ProductVersion { get { return 1; } }
            public override string SerialNumber { get { return "FAKE"; } }

            public override bool TryOpen(out HidStream stream)
            {
                // With CanOpen false, no stream is given and the open fails.
                stream = CanOpen ? new FakeStream(Reports) : null;
                return CanOpen;
            }
        }

        private class FakeStream : HidStream
        {
            private readonly BlockingCollection<byte[]> reports_;

            public FakeStream(BlockingCollection<byte[]> reports)
            {
                reports_ = reports;
            }

            public override byte[] Read()
            {
                byte[] report;
                // Waits up to ReadTimeout for a queued report and throws TimeoutException when
                // none arrives.
                if (reports_.TryTake(out report, ReadTimeout))
                {
                    return report;
                }
                throw new TimeoutException();
            }

            /// <summary>
            /// Writes are dropped; the routing test only reads.
            /// </summary>
            public override void Write(byte[] report)
            {
            }

            public override void Close()
            {
            }
        }
    }
}
