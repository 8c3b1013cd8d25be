/*
 * Finds the mounted volume of a device in mass storage mode, copies one update file onto it and
 * ejects it. The copy and the eject both use the volume root that WaitForDensiCHEKFileSystemAccess
 * stores, so that wait has to find the volume before either is called. initialize and cleanup only
 * clear that root.
 */
using System.IO;
using System.Threading;

namespace BelsaLio.Updater
{
    /// <summary>
    /// Reaches the file system of one device that was reset into mass storage mode.
    /// </summary>
    public class MassStorageDeviceWrapper
    {
        private string volumeRoot_;

        //--------------------------------------------------------------------------------------
        public void initialize()
        {
            volumeRoot_ = null;
        }

        //--------------------------------------------------------------------------------------
        public bool WaitForDensiCHEKFileSystemAccess()
        {
            // Up to 30 × 500 ms, about 15 seconds, for the device's volume to be mounted.
            int retryCount = 30;

            // The lookup runs before every test of the count, so there are 31 lookups and 30
            // sleeps in all, and a volume found by any of them ends the wait at once.
            while (null == (volumeRoot_ = RemovableVolumes.FindVolume(UpdateManifest.DENSICHEK_DEVICE_STRING)) && 0 != retryCount)
            {
                Thread.Sleep(500);
                --retryCount;
            }

            return null != volumeRoot_;
        }

        //--------------------------------------------------------------------------------------
        public bool CopyPuckUpdateFileToFileSystem(string puckUpdateFileName)
        {
            try
            {
                // Only the file's name is kept, so the file lands in the volume's root, and true
                // overwrites a file of the same name already there.
                File.Copy(puckUpdateFileName, Path.Combine(volumeRoot_, Path.GetFileName(puckUpdateFileName)), true);
                return true;
            }
            catch (IOException)
            {
                // Only IOException becomes false; any other exception from the copy reaches the
                // caller.
                return false;
            }
        }

        //--------------------------------------------------------------------------------------
        public bool EndFileSystemAccess()
        {
            // Ejects the same root that the wait found.
            return RemovableVolumes.Eject(volumeRoot_);
        }

        //--------------------------------------------------------------------------------------
        public void cleanup()
        {
            volumeRoot_ = null;
        }
    }
}
