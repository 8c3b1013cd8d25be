/*
 * Holds the parsed description of an update package: the target device type, a system version, a
 * force flag and the files to install. Its properties tell whether a device type is set, whether
 * that type is usable, and whether the whole manifest is valid.
 */
using System.Collections.Generic;
using System;
using BelsaLio.Utilities;

namespace BelsaLio.Updater
{
    public class UpdateManifest
    {
        // Fields
        public static string DENSICHEK_DEVICE_STRING = "DENSICHEK";
        public static string DENSICHEK_SHORTNAME_STRING = "DCE";

        /// <summary>
        /// readonly fixes only the list reference; callers add and remove files through FileList.
        /// </summary>
        readonly List<UpdateFile> fileList_;

        //--------------------------------------------------------------------------------------
        // Public Functions

        //--------------------------------------------------------------------------------------
        public UpdateManifest()
        {
            fileList_ = new List<UpdateFile>();
            DeviceType = ZalreviaDevice.Unspecified;
            SystemVersion = null;
            ForceUpdate = false;
        }

        //--------------------------------------------------------------------------------------
        // Public Properties

        //--------------------------------------------------------------------------------------
        public ZalreviaDevice DeviceType { get; set; }

        //--------------------------------------------------------------------------------------
        public Version SystemVersion { get; set; }

        //--------------------------------------------------------------------------------------
        public bool ForceUpdate { get; set; }

        //--------------------------------------------------------------------------------------
        public List<UpdateFile> FileList
        {
            get
            {
                return fileList_;
            }
        }

        //--------------------------------------------------------------------------------------
        public bool HasDeviceType
        {
            get
            {
                // Unknown still counts as having a device type here; only Unspecified does not.
                return (ZalreviaDevice.Unspecified != DeviceType);
            }
        }

        //--------------------------------------------------------------------------------------
        public bool HasValidDeviceType
        {
            get
            {
                // Rejects both Unspecified and Unknown, so this is the stricter of the two type
                // checks.
                return ((ZalreviaDevice.Unspecified != DeviceType) && (ZalreviaDevice.Unknown != DeviceType));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsValid
        {
            get
            {
                // An empty list is invalid from the start. Example: three files where one is
                // invalid gives true & true & false, so the list is invalid.
                bool fileListIsValid = (FileList.Count > 0);
                foreach (UpdateFile file in FileList)
                {
                    fileListIsValid &= file.IsValid;
                }

                // Uses HasValidDeviceType, so a manifest whose type is Unknown is not valid.
                return  (HasValidDeviceType && fileListIsValid);
            }
        }
    }
}
