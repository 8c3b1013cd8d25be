// STAND-IN for the operating system's handling of removable volumes: what Windows reports through
// WM_DEVICECHANGE (DevBroadcastVolume) and does on eject. The volumes are those of the
// SimulatedDensiCHEKs in mass storage mode.
using System.Linq;
using BelsaLio.HIDDriver.Platform;

namespace BelsaLio.Updater
{
    public static class RemovableVolumes
    {
        /// <summary>
        /// The root folder of the mounted volume with this label, or null.
        /// </summary>
        public static string FindVolume(string label)
        {
            return SimulatedDensiCHEK.Attached.Where(d => d.IsVolumeMounted && SimulatedDensiCHEK.VOLUME_LABEL == label)
                .Select(d => d.StorageRoot).FirstOrDefault();
        }

        /// <summary>
        /// Unmounts the volume and tells its device, which then restarts in normal mode.
        /// </summary>
        public static bool Eject(string root)
        {
            SimulatedDensiCHEK device = SimulatedDensiCHEK.Attached.FirstOrDefault(d => d.IsVolumeMounted && d.StorageRoot == root);

            if (null == device)
            {
                return false;
            }

            device.Reset(SimulatedMode.Normal);
            return true;
        }
    }
}
