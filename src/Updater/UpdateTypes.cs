/*
 * Declares shared updater types: a five-field volume notification struct, the board kinds an
 * update can target, the stages of an update's progress, and numeric result codes.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;

using BelsaLio.Utilities;

namespace BelsaLio.Updater
{
    /// <summary>
    /// Structs default to sequential layout, so field order and widths, four Int32 then one Int16,
    /// fix each field's byte offset.
    /// </summary>
    public struct DevBroadcastVolume
    {
      public Int32  Size;
      public Int32  DeviceType;
      public Int32  Reserved;
      public Int32  Mask;
      public Int16  Flags;
    }

    /// <summary>
    /// Members number 0 to 2, so a default value is DensiCHEK_Base, not Unknown.
    /// </summary>
    public enum UpdateBoardType
    {
        DensiCHEK_Base,
        SmartPuck,
        Unknown
    }

    /// <summary>
    /// Stages count 0 to 21 in declaration order; GeneralDebug is pinned at 98 and Undefined
    /// follows at 99, so inserting a stage renumbers only the later stages.
    /// </summary>
    enum UpdateProgressState
    {
        ListVersion = 0,
        StartUpdate,
        StartCheckUpdateFile,
        FinishCheckUpdateFile,
        StartCheckAttachedDevices,
        FinishCheckAttachedDevices,
        StartUpdateAttachedDevices,
        FinishUpdateAttachedDevices,
        CheckUpdateFileExists,
        CheckUpdateFileName,
        DetermineDeviceType,
        DetermineSystemVersion,
        CheckValidZipFile,
        CheckManifestFile,
        CheckManifestUpdateFilesExist,
        DetermineDevices,
        DetermineNumberOfDevices,
        DetermineNumberOfConfigurations,
        UpdateSpecificDevice,
        SpecificDeviceBootloaderFWVersion,
        SpecificDevicePercent,
        FinishUpdate,
        GeneralDebug = 98,
        Undefined
    }

    /// <summary>
    /// Success is 0, so a default value reads as success; failures run 1 to 25 in order and
    /// Undefined stays 99.
    /// </summary>
    public enum UpdateErrorCode
    {
        Success = 0,
        InvalidNumberOfParameters,
        UpdateFileDoesNotExist,
        BadUpdateFileName,
        MalformedZipFile,
        ErrorUnpackingZipFile,
        ManifestFileDoesNotExist,
        UnknownDeviceToUpdate,
        ErrorInManifestFile,
        FileMissingFromZip,
        MultipleBootloadersRunning,
        MassStorageDevicesRunning,
        NoDevicesToUpdate,
        TooManyDevicesToUpdate,
        ErrorConnectingToBootloader,
        ErrorReadingBootloaderFWVersion,
        ErrorErasingFlash,
        ErrorProgrammingFlash,
        ErrorResettingDevice,
        ErrorConnectingToDevice,
        ErrorReadingDeviceFWVersion,
        ErrorConnectingToFileSystem,
        InvalidFileSystem,
        ErrorCopyingPuckUpdateFile,
        ErrorEjectingFileSystem,
        NothingToUpdate,
        Undefined = 99
    }
}
