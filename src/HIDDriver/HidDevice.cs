namespace BelsaLio.HIDDriver
{
    /// <summary>
    /// An attached HID device, as the platform's HID stack lists it.
    /// </summary>
    public abstract class HidDevice
    {
        public abstract int VendorID { get; }
        public abstract int ProductID { get; }
        public abstract int ProductVersion { get; }
        public abstract string SerialNumber { get; }

        /// <summary>
        /// Opens a stream to the device; false when it cannot be opened.
        /// </summary>
        public abstract bool TryOpen(out HidStream stream);
    }
}
