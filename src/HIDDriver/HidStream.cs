namespace BelsaLio.HIDDriver
{
    /// <summary>
    /// An open stream of reports to and from a HID device.
    /// </summary>
    public abstract class HidStream
    {
        /// <summary>
        /// How long Read waits for a report, in milliseconds.
        /// </summary>
        public int ReadTimeout { get; set; }

        /// <summary>
        /// Reads one whole report; throws TimeoutException when none comes within ReadTimeout.
        /// </summary>
        public abstract byte[] Read();

        /// <summary>
        /// Writes one whole report.
        /// </summary>
        public abstract void Write(byte[] report);

        public abstract void Close();
    }
}
