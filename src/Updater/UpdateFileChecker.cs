/*
 * Checks an update package in a fixed order and stops at the first failure, logging each step's
 * outcome and returning its UpdateErrorCode. The name gives the device and the system version
 * before the archive is opened. After unpacking, the manifest has to agree with the device from
 * the name, and every file it lists has to be present. Manifest is set only when every step
 * passes, and failures after the folder is named go through Fail.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using BelsaLio.Utilities;

namespace BelsaLio.Updater
{
    /// <summary>
    /// Checks an update package named &lt;short name&gt;_&lt;system version&gt;.zip, unpacks it into a new
    /// temporary folder and reads its manifest.xml. A check that fails removes that folder.
    /// </summary>
    public class UpdateFileChecker
    {
        /// <summary>
        /// The manifest is looked up directly under the unpack folder, so it has to sit at the top
        /// level of the archive.
        /// </summary>
        private const string MANIFEST_FILE_NAME = "manifest.xml";

        //--------------------------------------------------------------------------------------
        public string UpdateFileName { get; set; }

        //--------------------------------------------------------------------------------------
        public UpdateManifest Manifest { get; private set; }

        //--------------------------------------------------------------------------------------
        /// <summary>
        /// The folder the package was unpacked into, ending with a separator.
        /// </summary>
        public string UpdateFileDirectory { get; private set; }

        //--------------------------------------------------------------------------------------
        public UpdateErrorCode CheckTheFile()
        {
            if (!File.Exists(UpdateFileName))
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckUpdateFileExists, "FAILURE: The update file does not exist.");
                return UpdateErrorCode.UpdateFileDoesNotExist;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckUpdateFileExists, "The update file exists.");

            // For "ABC_1.2.3.zip" this gives ["ABC", "1.2.3"]; a name with a second underscore,
            // such as "A_B_1.0.zip", gives three parts and is rejected below.
            string[] nameParts = Path.GetFileNameWithoutExtension(UpdateFileName).Split('_');

            // The extension is lower-cased first, so ".ZIP" also passes.
            if (2 != nameParts.Length || ".zip" != Path.GetExtension(UpdateFileName).ToLowerInvariant())
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckUpdateFileName, "FAILURE: The update file name must be <short name>_<system version>.zip.");
                return UpdateErrorCode.BadUpdateFileName;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckUpdateFileName, string.Format("The update file name is {0}.", Path.GetFileName(UpdateFileName)));

            // Only the one known short name maps to a device; any other first part gives Unknown,
            // which is logged and ends the check just below.
            ZalreviaDevice device = (UpdateManifest.DENSICHEK_SHORTNAME_STRING == nameParts[0]) ? ZalreviaDevice.DensiCHEK : ZalreviaDevice.Unknown;
            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineDeviceType, ZalreviaDeviceUtilities.getDeviceText(device));

            if (ZalreviaDevice.Unknown == device)
            {
                return UpdateErrorCode.UnknownDeviceToUpdate;
            }

            Version systemVersion;

            if (!Version.TryParse(nameParts[1], out systemVersion))
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckUpdateFileName, string.Format("FAILURE: '{0}' is not a system version.", nameParts[1]));
                return UpdateErrorCode.BadUpdateFileName;
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.DetermineSystemVersion, systemVersion.ToString());

            ZipArchive zip;

            try
            {
                // Any exception here, whatever its cause, is reported as a malformed zip file.
                zip = ZipFile.OpenRead(UpdateFileName);
            }
            catch (Exception)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckValidZipFile, "FAILURE: The update file is not a valid zip file.");
                return UpdateErrorCode.MalformedZipFile;
            }

            // A random name gives each check a new folder, and the trailing separator lets later
            // lines join names to it with plain concatenation.
            UpdateFileDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;

            // The using block disposes the archive on both ways out, including the early return
            // from the catch.
            using (zip)
            {
                try
                {
                    zip.ExtractToDirectory(UpdateFileDirectory);
                }
                catch (Exception)
                {
                    UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckValidZipFile, "FAILURE: The update file could not be unpacked.");
                    // Extraction can fail partway and leave some files behind, and Fail deletes
                    // them along with the folder.
                    return Fail(UpdateErrorCode.ErrorUnpackingZipFile);
                }
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckValidZipFile, "The update file is a valid zip file.");

            if (!File.Exists(UpdateFileDirectory + MANIFEST_FILE_NAME))
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckManifestFile, "FAILURE: The manifest file does not exist.");
                return Fail(UpdateErrorCode.ManifestFileDoesNotExist);
            }

            UpdateManifest manifest = new UpdateManifest();
            manifest.SystemVersion = systemVersion;

            try
            {
                // Any exception while loading or reading, such as malformed XML or a ForceUpdate
                // value that is not a boolean, lands in the catch and counts as a bad manifest.
                XElement root = XDocument.Load(UpdateFileDirectory + MANIFEST_FILE_NAME).Root;
                string deviceText = (string)root.Attribute("Device");
                // A missing Device attribute gives Unspecified, the expected device string gives
                // DensiCHEK, and anything else gives Unknown. The device from the name can only be
                // DensiCHEK at this point, so only the second case passes the match below.
                manifest.DeviceType = (null == deviceText) ? ZalreviaDevice.Unspecified : ((UpdateManifest.DENSICHEK_DEVICE_STRING == deviceText) ? ZalreviaDevice.DensiCHEK : ZalreviaDevice.Unknown);
                // A missing attribute casts to null, so ForceUpdate defaults to false.
                manifest.ForceUpdate = (bool?)root.Attribute("ForceUpdate") ?? false;

                foreach (XElement element in root.Elements("UpdateFile"))
                {
                    // Enum.IsDefined with a string needs an exact, case-sensitive member name, so
                    // a misspelt, differently cased or missing board type becomes Unknown instead
                    // of throwing in Enum.Parse.
                    string boardType = (string)element.Attribute("BoardType") ?? string.Empty;
                    UpdateFile file = new UpdateFile();
                    file.BoardType = Enum.IsDefined(typeof(UpdateBoardType), boardType) ? (UpdateBoardType)Enum.Parse(typeof(UpdateBoardType), boardType) : UpdateBoardType.Unknown;
                    file.FilePath = (string)element.Attribute("FilePath");
                    manifest.FileList.Add(file);
                }
            }
            catch (Exception)
            {
                // A null manifest marks the failure for the combined test below.
                manifest = null;
            }

            if (null == manifest || !manifest.IsValid || device != manifest.DeviceType)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckManifestFile, "FAILURE: The manifest file is not valid for this update file.");
                return Fail(UpdateErrorCode.ErrorInManifestFile);
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckManifestFile, "The manifest file is valid.");

            // Each listed path is joined to the unpack folder, and only the first missing file is
            // reported.
            UpdateFile missingFile = manifest.FileList.FirstOrDefault(f => !File.Exists(UpdateFileDirectory + f.FilePath));

            if (null != missingFile)
            {
                UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckManifestUpdateFilesExist, string.Format("FAILURE: {0} is missing from the update file.", missingFile.FilePath));
                return Fail(UpdateErrorCode.FileMissingFromZip);
            }

            UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.CheckManifestUpdateFilesExist, "All files of the manifest are in the update file.");
            // Manifest is not cleared by a failed check, so a later failure leaves the value from
            // an earlier success in place.
            Manifest = manifest;
            return UpdateErrorCode.Success;
        }

        //--------------------------------------------------------------------------------------
        private UpdateErrorCode Fail(UpdateErrorCode error)
        {
            // Nothing of a package that failed its check is kept.
            if (Directory.Exists(UpdateFileDirectory))
            {
                // A recursive delete removes everything that was unpacked; the existence check
                // covers failures that happen before the folder was created.
                Directory.Delete(UpdateFileDirectory, true);
            }

            return error;
        }
    }
}
