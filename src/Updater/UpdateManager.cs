/*
 * Drives a firmware update for one attached device from a checked update package. A caller needs
 * to call CheckUpdateFile, then CheckAttachedDevices, then UpdateAttachedDevices, and finally
 * CleanupUpdateFile, because each step relies on fields the earlier one set, such as manifest_,
 * updateFileDirectory_, relevantDevicesToUpdate_ and relevantBootloaderExists_. The device list,
 * the connected device and its firmware version arrive through the three public notification
 * methods, and the blocking steps poll the flags those methods set, sleeping between checks. For
 * the one device type the switch handles, a base image is written through the bootloader on a
 * worker thread while the calling thread reports progress. A puck file is then copied to each
 * device's file system after the device restarts as mass storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System;
using BelsaLio.Utilities;
using BelsaLio.HIDDriver;

namespace BelsaLio.Updater
{
    /// <summary>
    /// State is shared across calls and threads through plain fields without locking: the
    /// notification methods and the flash thread set flags that polling loops on the calling thread
    /// read.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Non-null only after the last CheckUpdateFile call succeeded; CheckAttachedDevices
        /// refuses to run without it.
        /// </summary>
        private UpdateManifest manifest_;
        /// <summary>
        /// Directory reported by the checker on success; manifest file paths are appended to it,
        /// and CleanupUpdateFile deletes it with all its contents.
        /// </summary>
        private string updateFileDirectory_;
        private IEnumerable<HidDevice> availableDevices_;
        private string relevantDeviceName_;
        /// <summary>
        /// Stays -1 until CheckAttachedDevices finds a manifest; ConnectToBootloader uses it to
        /// find the device once it is in bootloader mode.
        /// </summary>
        private int relevantDeviceBootloaderProductID_;
        /// <summary>
        /// True when the single device to update was found in bootloader mode rather than running
        /// normally.
        /// </summary>
        private bool relevantBootloaderExists_;
        private IEnumerable<HidDevice> relevantDevicesToUpdate_;
        /// <summary>
        /// Set by usbConnectionListChanged and never cleared in this class, so
        /// WaitForAvailableDevices only waits until the first list has arrived.
        /// </summary>
        private bool areDevicesAvailable_;
        private HidDevice connectedDevice_;
        private bool isConnectedToDevice_;
        private Version connectedDeviceFWVersion_;
        private bool isFWVersionAvailable_;
        /// <summary>
        /// Written by flashRunLoop on the worker thread and read by the polling loop in
        /// UpdateDeviceViaBootloader.
        /// </summary>
        private bool isFlashComplete_;
        private bool isFlashSuccess_;
        /// <summary>
        /// Recreated for each UpdateDensiCHEKBases call and shared by ConnectToBootloader,
        /// UpdateDeviceViaBootloader and the flash thread.
        /// </summary>
        private BootloaderCommWrapper bootloaderWrapper_;
        /// <summary>
        /// Hands the file name to flashRunLoop, which as a ThreadStart target takes no parameters.
        /// </summary>
        private string flashFileName_;

        public UpdateManager()
        {
            manifest_ = null;
            updateFileDirectory_ = string.Empty;
            availableDevices_ = null;
            relevantDeviceName_ = string.Empty;
            relevantBootloaderExists_ = false;
            relevantDeviceBootloaderProductID_ = -1;
            relevantDevicesToUpdate_ = null;
            areDevicesAvailable_ = false;
            connectedDevice_ = null;
            isConnectedToDevice_ = false;
            connectedDeviceFWVersion_ = null;
            isFWVersionAvailable_ = false;
        }

        //--------------------------------------------------------------------------------------
        public void usbConnectionListChanged(IEnumerable<HidDevice> availableDevices)
        {
            // Keeps the reference, so queries built on availableDevices_ read whichever list is
            // stored when they are run.
            availableDevices_ = availableDevices;
            areDevicesAvailable_ = true;
        }

        //--------------------------------------------------------------------------------------
        public void ConnectedDeviceChanged(HidDevice newDevice)
        {
            connectedDevice_ = newDevice;
            // A null device means the connection was lost; ConnectToDevice waits for this flag to
            // turn true.
            isConnectedToDevice_ = (null != connectedDevice_);
        }

        //--------------------------------------------------------------------------------------
        public void SetConnectedDeviceFWVersion(Version newFWVersion)
        {
            connectedDeviceFWVersion_ = newFWVersion;
            isFWVersionAvailable_ = (null != connectedDeviceFWVersion_);
        }

        //--------------------------------------------------------------------------------------
        public UpdateErrorCode CheckUpdateFile(string fileNameAndPath)
        {
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.StartCheckUpdateFile);
            UpdateFileChecker checker = new UpdateFileChecker();
            checker.UpdateFileName = fileNameAndPath;
            // On failure both fields are cleared, so later steps see no manifest and
            // CleanupUpdateFile finds no directory to delete.
            UpdateErrorCode result = checker.CheckTheFile();

            if (UpdateErrorCode.Success == result)
            {
                manifest_ = checker.Manifest;
                updateFileDirectory_ = checker.UpdateFileDirectory;
            }
            else
            {
                manifest_ = null;
                updateFileDirectory_ = string.Empty;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckUpdateFile);
            return result;
        }

        //--------------------------------------------------------------------------------------
        public void CleanupUpdateFile()
        {
            // remove the tempporary directory
            if (Directory.Exists(updateFileDirectory_))
            {
                // After a failed check the path is empty, Directory.Exists returns false for it,
                // and nothing is deleted; calling this twice is harmless for the same reason.
                Directory.Delete(updateFileDirectory_, true);
            }
        }

        //--------------------------------------------------------------------------------------
        public UpdateErrorCode CheckAttachedDevices()
        {
            // Cleared first so that any early return leaves no result from an earlier check
            // behind.
            relevantDeviceName_ = string.Empty;
            relevantBootloaderExists_ = false;
            relevantDeviceBootloaderProductID_ = -1;
            relevantDevicesToUpdate_ = null;

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.StartCheckAttachedDevices);

            if (null != manifest_)
            {
                // The device type maps to separate product IDs for normal, bootloader and
                // mass-storage mode, so one physical device is counted in whichever mode it is
                // currently in.
                relevantDeviceName_ = ZalreviaDeviceUtilities.getDeviceText(manifest_.DeviceType);
                relevantDeviceBootloaderProductID_ = ZalreviaDeviceUtilities.getBootloaderProductID(manifest_.DeviceType);
                int relevantMassStorageProductID = ZalreviaDeviceUtilities.getMassStorageProductID(manifest_.DeviceType);
                int relevantProductID = ZalreviaDeviceUtilities.getDeviceProductID(manifest_.DeviceType);

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("Looking for {0} devices to update.", relevantDeviceName_));
                // Waits at most 10 × 500 ms, about 5 s, for a device list to have been delivered.
                bool gotDevices = WaitForAvailableDevices();

                if (false == gotDevices)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("INFO: There are no matching {0} devices to update.", relevantDeviceName_));
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                    return UpdateErrorCode.NoDevicesToUpdate;
                }

                // Deferred LINQ query over the list that availableDevices_ holds now; a later list
                // change arrives as a new list and does not change what it returns.
                relevantDevicesToUpdate_ = availableDevices_.Where(ad => ad.ProductID == relevantProductID);
                // relevantDevicesToUpdate_ is kept for UpdateAttachedDevices; the other two counts
                // are only used for the checks below.
                int countRelevantDevs = relevantDevicesToUpdate_.Count();
                int countBootDevs = availableDevices_.Where(ad => ad.ProductID == relevantDeviceBootloaderProductID_).Count();
                int countStorageDevs = availableDevices_.Where(ad => ad.ProductID == relevantMassStorageProductID).Count();

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("The following {0} devices were detected:", relevantDeviceName_));
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("    {0} device(s) running normally.", countRelevantDevs));
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("    {0} device(s) running in bootloader mode.", countBootDevs));
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("    {0} device(s) running in mass storage mode.", countStorageDevs));

                // Rules: at most one device in bootloader mode, none in mass-storage mode, and
                // exactly one device overall counting normal and bootloader modes.
                if (1 < countBootDevs)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, "FAILURE: The update cannot be performed while multiple devices are in bootloader mode.");
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                    return UpdateErrorCode.MultipleBootloadersRunning;
                }

                if (0 != countStorageDevs)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, "FAILURE: The update cannot be performed while devices are in mass storage mode.");
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                    return UpdateErrorCode.MassStorageDevicesRunning;
                }

                // Example: 1 normal and 0 bootloader gives 1 and passes; 1 normal and 1 bootloader
                // gives 2 and returns TooManyDevicesToUpdate.
                int devsToUpdate = countBootDevs + countRelevantDevs;

                if (0 == devsToUpdate)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("INFO: There are no matching {0} devices to update.", relevantDeviceName_));
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                    return UpdateErrorCode.NoDevicesToUpdate;
                }

                if (1 < devsToUpdate)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("INFO: There are too matching {0} devices to update. Only one may be attached at at time", relevantDeviceName_));
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                    return UpdateErrorCode.TooManyDevicesToUpdate;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("There are {0} normally running and {1} bootloaders to update.", countRelevantDevs, countBootDevs));
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineNumberOfDevices, devsToUpdate);

                // Example: 0 normal and 1 bootloader sets this true, which later makes
                // UpdateDensiCHEKBases begin at index -1.
                relevantBootloaderExists_ = (1 == countBootDevs);
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                return UpdateErrorCode.Success;
            }
            else
            {
                // Reached when CheckUpdateFile has not succeeded, because manifest_ is only set on
                // success.
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, "FAILURE: Cannot call UpdateManager::CheckAttachedDevices() without first validating the update file!");
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishCheckAttachedDevices);
                return UpdateErrorCode.ErrorInManifestFile;
            }
        }

        //--------------------------------------------------------------------------------------
        public UpdateErrorCode UpdateAttachedDevices()
        {
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.StartUpdateAttachedDevices);

            // The normal-mode query runs again here over the list captured during
            // CheckAttachedDevices, so a later device-list change does not alter the count.
            if (relevantBootloaderExists_ || 0 < relevantDevicesToUpdate_.Count())
            {
                UpdateErrorCode result = UpdateErrorCode.Undefined;

                // Prepare to update the devices
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("Starting to update {0} devices...", relevantDeviceName_));

                // DensiCHEK is the only device type handled; any other type returns
                // UnknownDeviceToUpdate without touching a device.
                switch (manifest_.DeviceType)
                {
                    case ZalreviaDevice.DensiCHEK:
                        result = UpdateDensiCHEKDevices();
                        break;
                    default:
                        result = UpdateErrorCode.UnknownDeviceToUpdate;
                        break;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishUpdateAttachedDevices);
                return result;
            }
            else
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDevices, string.Format("INFO: There are no matching {0} devices to update.", relevantDeviceName_));
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishUpdateAttachedDevices);
                return UpdateErrorCode.NoDevicesToUpdate;
            }
        }

        //--------------------------------------------------------------------------------------
        private UpdateErrorCode UpdateDensiCHEKDevices()
        {
            // FirstOrDefault takes the first file of each board type, ignores further files of
            // that type, and yields null when there is none.
            UpdateFile baseUpdateFile = manifest_.FileList.Where(f => (UpdateBoardType.DensiCHEK_Base == f.BoardType)).FirstOrDefault();
            UpdateFile puckUpdateFile = manifest_.FileList.Where(f => (UpdateBoardType.SmartPuck == f.BoardType)).FirstOrDefault();

            // Joined by plain concatenation, so the separator has to come from the directory or
            // from the manifest path.
            string baseFileName = (null == baseUpdateFile) ? string.Empty : updateFileDirectory_ + baseUpdateFile.FilePath;
            string puckFileName = (null == puckUpdateFile) ? string.Empty : updateFileDirectory_ + puckUpdateFile.FilePath;

            bool hasDensiCHEKUpdate = (string.Empty != baseFileName);
            bool hasPuckUpdate = (string.Empty != puckFileName);

            // Example: base and puck files give 2, only one of them gives 1, neither gives 0.
            int numConfigsToDo = ((hasDensiCHEKUpdate && hasPuckUpdate) ? 2 : ((hasDensiCHEKUpdate || hasPuckUpdate) ? 1 : 0));

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineNumberOfConfigurations, numConfigsToDo);
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Has Base Station Update = {1}", relevantDeviceName_, hasDensiCHEKUpdate ? "TRUE" : "FALSE"));
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Has Smart Puck Update = {1}", relevantDeviceName_, hasPuckUpdate ? "TRUE" : "FALSE"));

            // Materialized once so the base loop and puck loop share the same device list unless
            // it is rebuilt below.
            List<HidDevice> allDevices = relevantDevicesToUpdate_.ToList<HidDevice>();
            UpdateErrorCode result = UpdateErrorCode.Undefined;

            if (hasDensiCHEKUpdate)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Starting Base Station Update...", relevantDeviceName_));

                // First, handle the Base Stations, if any specified in the File
                result = UpdateDensiCHEKBases(baseFileName, relevantBootloaderExists_, allDevices);
                if (UpdateErrorCode.Success != result)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Base Station Update Failed.", relevantDeviceName_));
                    return result;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Base Station Update Completed Successfully.", relevantDeviceName_));

                // The base update runs before the puck update, so the puck step starts only after
                // every base station flashed successfully.
                if (hasPuckUpdate)
                {
                    // the puck re-boots as a mass-storage device 
                    // and we can only do one at at time, 
                    // so give this a moment before continuing
                    Thread.Sleep(3000);

                    // A device that was in bootloader mode now runs normally, so it is listed anew.
                    if (relevantBootloaderExists_)
                    {
                        // Queries the current device list again for the normal-mode product ID;
                        // the 3 s pause before it gives the freshly flashed device time to show
                        // up.
                        allDevices = availableDevices_.Where(ad => ad.ProductID == ZalreviaDeviceUtilities.getDeviceProductID(manifest_.DeviceType)).ToList();
                    }
                }
            }

            // Without a base file this runs on the list from CheckAttachedDevices, which is empty
            // when the device was found in bootloader mode.
            if (hasPuckUpdate)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Starting Puck Update File Distribution...", relevantDeviceName_));

                //Copy the Puck Update to each and every PuckCHEK
                result = UpdateDensiCHEKPucks(puckFileName, allDevices);
                if (UpdateErrorCode.Success != result)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Puck Update File Distribution Failed.", relevantDeviceName_));
                    return result;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}: Puck Update File Distribution Completed Successfully.", relevantDeviceName_));
            }

            // With neither file present both branches are skipped and Undefined is returned.
            return result;
        }

        //--------------------------------------------------------------------------------------
        private UpdateErrorCode UpdateDensiCHEKBases(string baseUpdateFileName, bool isBootloaderToUpdate, List<HidDevice> deviceList)
        {
            // Index -1 stands for the device already in bootloader mode. Example: 0 normal devices
            // and one bootloader gives one pass at -1; 1 normal device gives one pass at 0.
            int firstIndex = isBootloaderToUpdate ? -1 : 0;
            bootloaderWrapper_ = new BootloaderCommWrapper();

            for (int index = firstIndex; index < deviceList.Count; ++index)
            {
                if (-1 == index)
                {
                    // this is a device running in bootloader mode and we need to skip connection since it is already happening
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Updating device stuck in bootloader mode.");
                }
                else
                {
                    HidDevice device = deviceList[index];
                    // Devices are running normally - connect to the device first.
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("Updating device {0} of {1} (S/N {2})", index + 1, deviceList.Count, device.SerialNumber));
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Connecting to device...");

                    // Waits up to about 15 s inside ConnectToDevice for the connection flag before
                    // giving up.
                    bool connectResult = ConnectToDevice("DensiCHEK", device.ProductID, device.SerialNumber);

                    if (!connectResult)
                    {
                        UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Could not connect to device.");
                        return UpdateErrorCode.ErrorConnectingToDevice;
                    }

                    // Asks the device to restart into its bootloader; UpdateDeviceViaBootloader
                    // then retries connecting to it by the bootloader product ID.
                    ResetDevice(false);
                }

                // The first failing device stops the loop, so later devices in the list are not
                // attempted.
                UpdateErrorCode updateResult = UpdateDeviceViaBootloader(baseUpdateFileName);

                if (updateResult != UpdateErrorCode.Success)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("FAILURE: Device update failed with status {0}.", updateResult));
                    return updateResult;
                }
            }

            return UpdateErrorCode.Success;
        }

        //--------------------------------------------------------------------------------------
        private UpdateErrorCode UpdateDensiCHEKPucks(string puckUpdateFileName, List<HidDevice> deviceList)
        {
            for (int index = 0; index < deviceList.Count; ++index)
            {
                HidDevice device = deviceList[index];
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("Distributing puck update file to device {0} of {1} (S/N {2})", index + 1, deviceList.Count, device.SerialNumber));

                // A fresh wrapper is created and initialized for each device, and cleaned up only
                // after a successful eject.
                MassStorageDeviceWrapper msWrapper = new MassStorageDeviceWrapper();
                msWrapper.initialize();

                // this will be false if the device was put into bootloader mode
                if (!isConnectedToDevice_)
                {
                    // Connects only when isConnectedToDevice_ is false, relying on
                    // ConnectedDeviceChanged to have reported the current state.
                    bool connectResult = ConnectToDevice("DensiCHEK", device.ProductID, device.SerialNumber);
                    if (!connectResult)
                    {
                        UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Could not connect to device.");
                        return UpdateErrorCode.ErrorConnectingToDevice;
                    }
                }

                // Restarts the device in mass-storage mode so its file system can be reached for
                // the copy.
                ResetDevice(true);
                
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Waiting for the device file system to become available.");
                // A false result means the file system did not become reachable, and the device is
                // left in mass-storage mode.
                bool isFileSystemAvailable = msWrapper.WaitForDensiCHEKFileSystemAccess();
                if (!isFileSystemAvailable)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Could not connect to the device file system.");
                    return UpdateErrorCode.ErrorConnectingToFileSystem;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Copying puck update file to the device file system.");
                bool copyResult = msWrapper.CopyPuckUpdateFileToFileSystem(puckUpdateFileName);
                if (!copyResult)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Could not copy update file to the device file system.");
                    return UpdateErrorCode.ErrorCopyingPuckUpdateFile;
                }

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Ejecting the device file system.");
                // Ejecting ends file-system access before the next device in the list is handled.
                bool ejectResult = msWrapper.EndFileSystemAccess();
                if (!ejectResult)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Could not disconnect from device file system.");
                    return UpdateErrorCode.ErrorEjectingFileSystem;
                }

                msWrapper.cleanup();
            }

            return UpdateErrorCode.Success;
        }

        //--------------------------------------------------------------------------------------
        private UpdateErrorCode UpdateDeviceViaBootloader(string updateFileName)
        {
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Connecting to bootloader...");

            // Uses up to 10 attempts 500 ms apart, as in ConnectToBootloader.
            bool connectResult = ConnectToBootloader();

            if (false == connectResult)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Error connecting to bootloader.");
                bootloaderWrapper_.DisconnectFromDevice();
                return UpdateErrorCode.ErrorConnectingToBootloader;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Reading bootloader FW version...");

            // An empty version string counts as a read failure.
            string bootloaderFWVersion = bootloaderWrapper_.GetBootloaderFWVersion();

            if (string.Empty == bootloaderFWVersion)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Error reading bootloader FW version.");
                bootloaderWrapper_.DisconnectFromDevice();
                return UpdateErrorCode.ErrorReadingBootloaderFWVersion;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.SpecificDeviceBootloaderFWVersion, bootloaderFWVersion);
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Erasing flash memory...");

            // Flash is erased before writing; the write only starts if the erase reports success.
            connectResult = bootloaderWrapper_.EraseFlash();

            if (false == connectResult)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Error erasing flash.");
                bootloaderWrapper_.DisconnectFromDevice();
                return UpdateErrorCode.ErrorErasingFlash;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Programming update file into flash memory...");

            //We have to use a thread for the actual flash operation since it will mess with the run-loop to the UI
            SpawnFlashThread(updateFileName);

            // Polls every 700 ms and reports the write percentage; there is no timeout, so the
            // loop ends only when flashRunLoop sets isFlashComplete_.
            while (false == isFlashComplete_)
            {
                int percentComplete = bootloaderWrapper_.GetWritePercentComplete();

                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.SpecificDevicePercent, percentComplete);

                // yes, I know it's dirty, but we can't use a threaded timer here...
                // so a delay is required to make sure the thread doesn't just rip through.
                Thread.Sleep(700);
            }

            // The last poll can come before the final block, so the finished figure is shown too.
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.SpecificDevicePercent, bootloaderWrapper_.GetWritePercentComplete());

            // this newly created thread is now complete

            if (false == isFlashSuccess_)
            {
                // Each failure path disconnects from the bootloader before returning, as the
                // success path does after the reset.
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}    FAILURE: Error programming flash.", Environment.NewLine));
                bootloaderWrapper_.DisconnectFromDevice();
                return UpdateErrorCode.ErrorProgrammingFlash;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, string.Format("{0}    Resetting device...", Environment.NewLine));

            // Resetting after a good write restarts the device out of the bootloader.
            connectResult = bootloaderWrapper_.ResetDevice();

            if (false == connectResult)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "FAILURE: Error resetting device.");
                bootloaderWrapper_.DisconnectFromDevice();
                return UpdateErrorCode.ErrorResettingDevice;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Device updated successfully.");

            bootloaderWrapper_.DisconnectFromDevice();
            return UpdateErrorCode.Success;
        }

        //--------------------------------------------------------------------------------------
        private bool ConnectToBootloader()
        {
            // Example: a connection succeeding on the third try takes two failed attempts and
            // about 1 s of sleeping; ten failures give up after about 5 s.
            bool result = false;
            int retryCount = 10;

            while (false == result && 0 != retryCount)
            {
                // Matches the bootloader by vendor ID and the bootloader product ID set in
                // CheckAttachedDevices.
                bool connectResult = bootloaderWrapper_.ConnectToDevice(ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID,
                        relevantDeviceBootloaderProductID_);

                if (connectResult)
                {
                    result = true;
                }
                else
                {
                    --retryCount;
                    Thread.Sleep(500);
                }
            }

            return result;
        }

        //--------------------------------------------------------------------------------------
        private bool WaitForAvailableDevices()
        {
            // At most 10 sleeps of 500 ms; returns at once if a list has already been delivered.
            int retryCount = 10;

            while (false == areDevicesAvailable_ && 0 != retryCount)
            {
                Thread.Sleep(500);
                --retryCount;
            }

            return areDevicesAvailable_;
        }

        //--------------------------------------------------------------------------------------
        // Device Control Methods
        //--------------------------------------------------------------------------------------
        private bool ConnectToDevice(string deviceName, int productID, string serialNumber)
        {
            // Cleared before asking for the connection so that a true value from an earlier device
            // cannot end the wait early.
            isConnectedToDevice_ = false;
            MainController.Instance.connectToDevice(productID, serialNumber);

            // 30 × 500 ms gives a wait of about 15 s; only ConnectedDeviceChanged sets the flag to
            // true, so the wait ends early only if it is called meanwhile.
            int retryCount = 30;

            while (false == isConnectedToDevice_ && 0 != retryCount)
            {
                Thread.Sleep(500);
                --retryCount;
            }

            return isConnectedToDevice_;
        }

        //--------------------------------------------------------------------------------------
        private void ResetDevice(bool shouldLoadAsMassStorage)
        {
            if (shouldLoadAsMassStorage)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Resetting device as mass-storage device for file transfer...");
            }
            else
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.UpdateSpecificDevice, "Resetting device to access bootloader...");
            }

            // Passes the mode choice on; whether the device restarts as mass storage or into its
            // bootloader depends on this flag.
            MainController.Instance.resetDevice(shouldLoadAsMassStorage);
        }

        //--------------------------------------------------------------------------------------
        // Flash thread support
        //--------------------------------------------------------------------------------------
        private void SpawnFlashThread(string updateFileName)
        {
            flashFileName_ = updateFileName;
            // Cleared before the thread starts so a stale result from an earlier device is never
            // read.
            isFlashSuccess_ = false;
            isFlashComplete_ = false;

            // The thread is not joined; UpdateDeviceViaBootloader learns the outcome only by
            // polling isFlashComplete_.
            Thread newThread = new Thread(new ThreadStart(flashRunLoop));
            newThread.Start();
        }

        //--------------------------------------------------------------------------------------
        private void flashRunLoop()
        {
            // isFlashSuccess_ is assigned before isFlashComplete_ so the outcome is written by the
            // time completion is signalled.
            isFlashSuccess_ = bootloaderWrapper_.WriteFile(flashFileName_);
            isFlashComplete_ = true;
        }

    }
}
