/*
 * Drives the program's device layer in this process against devices named in the DENSICHEK_STANDIN
 * variable, with their folders kept under the test's own workspace. One test connects through the
 * MainController singleton and follows its progress by polling the application log files it writes
 * under the workspace. Another reads the USB connection manager's device list while that list
 * changes, and a third checks the failure results of the bootloader wrapper. WaitUntil returns
 * quietly on timeout, so each wait is followed by an assertion that reports the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelsaLio;
using BelsaLio.Communication;
using BelsaLio.HIDDriver;
using BelsaLio.Updater;
using BelsaLio.Utilities;
using Xunit;

namespace ZalreviaFirmwareLoader.Tests
{
    /// <summary>
    /// Runs in this process with a stand-in DensiCHEK attached.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// A fresh workspace for each test, since xUnit builds a new instance of the class for
        /// every test.
        /// </summary>
        private readonly Workspace workspace_ = new Workspace();

        public DeviceTests()
        {
            // Points the device folders into this workspace; each test then picks its devices by
            // setting DENSICHEK_STANDIN itself.
            Environment.SetEnvironmentVariable("DENSICHEK_STANDIN_DIR", Path.Combine(workspace_.Folder, "devices"));
        }

        public void Dispose()
        {
            // Clears the device list after every test, so
            // TheBootloaderWrapperFailsWithoutADeviceOrAnAnswer starts with no device until it
            // sets the variable.
            Environment.SetEnvironmentVariable("DENSICHEK_STANDIN", null);
        }

        [Fact]
        public void TheDeviceMessagesReachTheApplicationLog()
        {
            Environment.SetEnvironmentVariable("DENSICHEK_STANDIN", "DC0042");
            string currentDirectory = Environment.CurrentDirectory;
            // ApplicationLog reads workspace_.Folder/logs, so this folder must be current before
            // initialize sets up logging.
            Environment.CurrentDirectory = workspace_.Folder;
            MainController.Instance.initialize();
            try
            {
                MainController.Instance.connectToDevice(ZalreviaDeviceUtilities.DENSICHEK_PRODUCT_ID, "DC0042");
                WaitForLogLine("APP: BelsaLio DML Prompt: DML>");
                // Once the prompt line is logged, the device name line is expected to be there
                // already, so it is asserted without waiting.
                Assert.Contains("APP: BelsaLio Device Name: DensiCHEK DC0042", ApplicationLog());

                MainController.Instance.requestDeviceFWVersion();
                WaitForLogLine("APP: BelsaLio FW Version: 1.2.0.7");

                MainController.Instance.disconnectActiveDevice();
                WaitForLogLine("USB Conn Mgr -> In Disconnected State...");
            }
            finally
            {
                // Runs even when a wait or an assertion fails, so the singleton is stopped before
                // the working directory is restored.
                MainController.Instance.shutdown();
                // Its log path is relative to the folder left here; later tests log nowhere.
                DebugLog.Instance.InstallLogManager(null);
                Environment.CurrentDirectory = currentDirectory;
            }
        }

        [Fact]
        public void TheAvailableDevicesCanBeReadWhileTheListChanges()
        {
            Environment.SetEnvironmentVariable("DENSICHEK_STANDIN", "DC0046");
            USBConnectionManager manager = new USBConnectionManager();
            int changes = 0;
            manager.OnAvailableConnectionsChanged += sender => changes++;
            manager.initializeAndStart();
            try
            {
                // The first change event reports the single device DC0046.
                WaitUntil(() => 1 == changes);
                // Taken while one device is listed and kept across the list change below.
                IEnumerator<HidDevice> devices = manager.AvailableDevices.GetEnumerator();
                Assert.True(devices.MoveNext());

                Environment.SetEnvironmentVariable("DENSICHEK_STANDIN", "DC0046,DC0047");
                WaitUntil(() => 2 == changes);
                // After the second device appears, the old enumerator ends without throwing, so
                // AvailableDevices hands out an enumerator over the list as it was when it was
                // taken.
                Assert.False(devices.MoveNext());
            }
            finally
            {
                manager.terminate();
            }
        }

        [Fact]
        public void TheBootloaderWrapperFailsWithoutADeviceOrAnAnswer()
        {
            BootloaderCommWrapper wrapper = new BootloaderCommWrapper();
            // No device is listed yet, so the connection fails and the version query returns an
            // empty string rather than null.
            Assert.False(wrapper.ConnectToDevice(ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID, ZalreviaDeviceUtilities.DENSICHEK_BOOTLOADER_PRODUCT_ID));
            Assert.Equal(string.Empty, wrapper.GetBootloaderFWVersion());

            // A device in mass storage mode answers no bootloader request.
            Environment.SetEnvironmentVariable("DENSICHEK_STANDIN", "DC0043:massstorage");
            // Connecting by the mass storage product ID succeeds, yet each bootloader call that
            // follows returns its failure value.
            Assert.True(wrapper.ConnectToDevice(ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID, ZalreviaDeviceUtilities.DENSICHEK_MASS_STORAGE_PRODUCT_ID));
            Assert.Equal(string.Empty, wrapper.GetBootloaderFWVersion());
            Assert.False(wrapper.EraseFlash());
            Assert.False(wrapper.WriteFile(Path.Combine(workspace_.Folder, "base.bin")));
            wrapper.DisconnectFromDevice();
        }

        private string ApplicationLog()
        {
            // Joins every ApplicationLog_* file in the logs folder, so a line is found whichever
            // file it was written to.
            return string.Concat(Directory.GetFiles(Path.Combine(workspace_.Folder, "logs"), "ApplicationLog_*").Select(File.ReadAllText));
        }

        private void WaitForLogLine(string line)
        {
            WaitUntil(() => ApplicationLog().Contains(line));
            // Asserting after the wait turns a timeout into a failure that shows the log text.
            Assert.Contains(line, ApplicationLog());
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // At most 100 checks 100 ms apart, about ten seconds in all; on timeout the loop just
            // ends.
            for (int tries = 0; tries < 100 && !condition(); tries++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
