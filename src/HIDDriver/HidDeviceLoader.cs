/*
 * Lists the active HID devices from the shared HidSelector and filters them by vendor ID, product
 * ID, product version and serial number. Matches are yielded lazily, and GetDeviceOrDefault takes
 * the first match, or null when there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelsaLio.HIDDriver.Platform;
using System.Linq;

namespace BelsaLio.HIDDriver
{
    [Guid("CD7CBD7D-7204-473c-AA2A-2B9622CFC6CC")]
    [ComVisible(true)]
    public class HidDeviceLoader
    {
        /// <summary>
        /// Returns the same sequence as GetDevices(), typed as the non-generic IEnumerable.
        /// </summary>
        public IEnumerable GetDevicesVB()
        {
            return GetDevices();
        }

        /// <summary>
        /// Gets all currently active HID devices.
        /// </summary>
        public IEnumerable<HidDevice> GetDevices()
        {
            return HidSelector.Instance.GetDevices();
        }

        /// <summary>
        /// Device selection is optionally possible using VendorID, ProductID and ProductVersion parameters.
        /// If a parameter contains a negative value, any value matches any device.
        /// </summary>
        public IEnumerable<HidDevice> GetDevices(int? vendorID = null, int? productID = null, int? productVersion = null, string serialNumber = null)
        {
            // A null filter becomes -1, so the negative test below lets it match every device; an
            // explicit negative argument does the same.
            var vendorIDValue = vendorID ?? -1;
            var productIDValue = productID ?? -1;
            var productVersionValue = productVersion ?? -1;

            // The empty argument list binds to the parameterless overload rather than to this one
            // with all defaults, so this is not recursive.
            foreach (var device in GetDevices() )
            {
                // Each filter passes when it is equal or unset, and a null or empty serial number
                // matches any device; vendorID 0x1234 with all else null yields every device of
                // that vendor.
                if ((device.VendorID == vendorID || vendorIDValue < 0)
                && ((device.ProductID == productID) || productIDValue < 0)
                && ((device.ProductVersion == productVersion) || productVersionValue < 0)
                && (device.SerialNumber == serialNumber || String.IsNullOrEmpty(serialNumber))
                )
                {
                    yield return device;
                }
            }
        }

        public HidDevice GetDeviceOrDefault(int? vendorID = null, int? productID = null, int? productVersion = null, string serialNumber = null)
        {
            return GetDevices(vendorID, productID, productVersion, serialNumber).FirstOrDefault();
        }

    }
}
