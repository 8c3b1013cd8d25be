// STAND-IN for the operating system's HID stack: no USB device can be had on the machines this
// project is built and tested on. It lists the DensiCHEKs that SimulatedDensiCHEK attaches.
using System.Collections.Generic;
using System.Linq;

namespace BelsaLio.HIDDriver.Platform
{
    public class HidSelector
    {
        private static readonly HidSelector instance_ = new HidSelector();

        public static HidSelector Instance { get { return instance_; } }

        /// <summary>
        /// The attached devices as they enumerate now; a device that is resetting is not listed.
        /// </summary>
        public IEnumerable<HidDevice> GetDevices()
        {
            return SimulatedDensiCHEK.Attached.Select(d => d.Device).Where(d => null != d).ToList();
        }
    }
}
