/*
 * Checks update packages, which are zip files named with a device prefix and a version. The first
 * tests work in this process through UpdateFileChecker and UpdateManager. The later ones run the
 * program end to end against listed devices and then read the device folders to see what was
 * written. Each failing package must leave the system temp folder as it found it.
 */
using System;
using System.IO;
using System.Linq;
using BelsaLio.Updater;
using BelsaLio.Utilities;
using Xunit;

namespace ZalreviaFirmwareLoader.Tests
{
    public class UpdateTests
    {
        private readonly Workspace workspace_ = new Workspace();

        [Fact]
        public void AGoodPackageIsUnpackedAndItsManifestRead()
        {
            string package = workspace_.Package("DCE_1.2.0.7.zip", string.Format(Workspace.Manifest, Workspace.BaseFile + Workspace.PuckFile), "base.bin", "puck.bin");
            UpdateFileChecker checker = new UpdateFileChecker();
            checker.UpdateFileName = package;

            Assert.Equal(UpdateErrorCode.Success, checker.CheckTheFile());
            Assert.Equal(ZalreviaDevice.DensiCHEK, checker.Manifest.DeviceType);
            Assert.Equal(new Version(1, 2, 0, 7), checker.Manifest.SystemVersion);
            Assert.Equal(new[] { UpdateBoardType.DensiCHEK_Base, UpdateBoardType.SmartPuck }, checker.Manifest.FileList.Select(f => f.BoardType).ToArray());
            // UpdateFileDirectory is joined to FilePath by plain concatenation, so it has to end
            // in a separator; puck.bin is the second entry, as listed.
            Assert.Equal(workspace_.PuckData, File.ReadAllBytes(checker.UpdateFileDirectory + checker.Manifest.FileList[1].FilePath));
            // CheckTheFile leaves its unpacked folder behind, so the test deletes that folder
            // itself.
            Directory.Delete(checker.UpdateFileDirectory, true);

            string[] before = Directory.GetDirectories(Path.GetTempPath());
            UpdateManager manager = new UpdateManager();
            Assert.Equal(UpdateErrorCode.Success, manager.CheckUpdateFile(package));
            // CheckUpdateFile unpacks into a new folder under the system temp folder, and
            // CleanupUpdateFile removes it again.
            Assert.NotEqual(before, Directory.GetDirectories(Path.GetTempPath()));
            manager.CleanupUpdateFile();
            Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath()));
        }

        /// <summary>
        /// entries: null makes no file, "text" a text file, else the zip's entries besides the manifest.
        /// </summary>
        [Theory]
        [InlineData("DCE_1.0.0.0.zip", null, null, UpdateErrorCode.UpdateFileDoesNotExist)]
        [InlineData("update.zip", "", "", UpdateErrorCode.BadUpdateFileName)]
        [InlineData("DCE_x.y.zip", "", "", UpdateErrorCode.BadUpdateFileName)]
        [InlineData("XYZ_1.0.0.0.zip", "", "", UpdateErrorCode.UnknownDeviceToUpdate)]
        [InlineData("DCE_1.0.0.0.zip", null, "text", UpdateErrorCode.MalformedZipFile)]
        [InlineData("DCE_1.0.0.0.zip", Workspace.BaseFile, "../base.bin", UpdateErrorCode.ErrorUnpackingZipFile)]
        [InlineData("DCE_1.0.0.0.zip", null, "base.bin", UpdateErrorCode.ManifestFileDoesNotExist)]
        [InlineData("DCE_1.0.0.0.zip", "<UpdateManifest", "base.bin", UpdateErrorCode.ErrorInManifestFile)]
        [InlineData("DCE_1.0.0.0.zip", "", "base.bin", UpdateErrorCode.ErrorInManifestFile)]
        [InlineData("DCE_1.0.0.0.zip", "<UpdateManifest Device=\"OTHER\">" + Workspace.BaseFile + "</UpdateManifest>", "base.bin", UpdateErrorCode.ErrorInManifestFile)]
        [InlineData("DCE_1.0.0.0.zip", "<UpdateManifest Device=\"DENSICHEK\"><UpdateFile BoardType=\"Lid\" FilePath=\"base.bin\" /></UpdateManifest>", "base.bin", UpdateErrorCode.ErrorInManifestFile)]
        [InlineData("DCE_1.0.0.0.zip", Workspace.BaseFile + Workspace.PuckFile, "base.bin", UpdateErrorCode.FileMissingFromZip)]
        public void ABadPackageFailsWithItsCodeAndLeavesNoTemporaryFolder(string name, string manifest, string entries, UpdateErrorCode expected)
        {
            string package = Path.Combine(workspace_.Folder, name);
            if ("text" == entries)
            {
                File.WriteAllText(package, "not a zip file");
            }
            else if (null != entries)
            {
                // Manifest text that does not start with <UpdateManifest goes inside
                // Workspace.Manifest: "" becomes a manifest listing no files, and BaseFile becomes
                // one that lists base.bin. "<UpdateManifest" is kept as it is, as unterminated
                // XML.
                manifest = (null != manifest && !manifest.StartsWith("<UpdateManifest")) ? string.Format(Workspace.Manifest, manifest) : manifest;
                // Entries are comma separated, and "" splits into none, which gives a zip holding
                // only the manifest for the file-name cases.
                workspace_.Package(name, manifest, entries.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }

            // The temp folder is listed before and after, so any failure path that unpacked
            // something must have removed its folder again.
            string[] before = Directory.GetDirectories(Path.GetTempPath());
            // For example, listing base.bin and puck.bin with only base.bin zipped gives
            // FileMissingFromZip, and an entry named ../base.bin gives ErrorUnpackingZipFile.
            Assert.Equal(expected, new UpdateManager().CheckUpdateFile(package));
            Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath()));
        }

        [Theory]
        [InlineData("", 12, "INFO: There are no matching FENLATIX DensiCHEK devices to update.")]
        [InlineData("DC1,DC2", 13, "2 device(s) running normally.")]
        [InlineData("DC1:massstorage", 11, "1 device(s) running in mass storage mode.")]
        [InlineData("DC1:bootloader,DC2:bootloader", 10, "2 device(s) running in bootloader mode.")]
        public void TheUpdateNeedsExactlyOneDeviceInNormalOrBootloaderMode(string devices, int expected, string line)
        {
            string package = workspace_.Package("DCE_1.2.0.7.zip", string.Format(Workspace.Manifest, Workspace.BaseFile), "base.bin");
            string output;

            // The exit code is 12 with no device, 13 with two devices running normally, 11 with
            // one in mass storage mode and 10 with two in bootloader mode.
            Assert.Equal(expected, workspace_.Run(devices, out output, package));
            // The target and version of the package are printed before the device check, whatever
            // its outcome.
            Assert.Contains("The device targeted for the update is the FENLATIX DensiCHEK.", output);
            Assert.Contains("The system version of the update is v1.2.0.7.", output);
            Assert.Contains(line, output);
        }

        [Theory]
        [InlineData("DC0001", "Resetting device to access bootloader...")]
        [InlineData("DC0001:bootloader", "Updating device stuck in bootloader mode.")]
        public void TheBaseFirmwareIsFlashedThroughTheBootloader(string devices, string line)
        {
            string package = workspace_.Package("DCE_1.2.0.7.zip", string.Format(Workspace.Manifest, Workspace.BaseFile), "base.bin");
            string output;

            Assert.Equal(0, workspace_.Run(devices, out output, package));
            // A device running normally is first reset into its bootloader, while one already in
            // bootloader mode is updated directly.
            Assert.Contains(line, output);
            Assert.Contains("Bootloader FW Version: BL", output);
            Assert.Contains("Update 100% complete...", output);
            Assert.Contains("Resetting device...", output);
            Assert.Contains("Device updated successfully.", output);
            // The flash image written into the folder of DC0001 must equal base.bin byte for byte.
            Assert.Equal(workspace_.BaseData, File.ReadAllBytes(Path.Combine(workspace_.DeviceFolder("DC0001"), "flash.bin")));
        }

        [Theory]
        [InlineData("DC0001")]
        [InlineData("DC0001:bootloader")]
        public void ThePuckFileIsCopiedOntoTheDeviceFileSystemAfterTheBaseUpdate(string devices)
        {
            // Both files are listed: the base firmware goes through the bootloader first, and the
            // puck file follows.
            string package = workspace_.Package("DCE_1.2.0.7.zip", string.Format(Workspace.Manifest, Workspace.BaseFile + Workspace.PuckFile), "base.bin", "puck.bin");
            string output;

            Assert.Equal(0, workspace_.Run(devices, out output, package));
            Assert.Contains("Device updated successfully.", output);
            // After the base update, the program waits for the device file system, copies puck.bin
            // onto it and ejects it.
            Assert.Contains("Waiting for the device file system to become available.", output);
            Assert.Contains("Copying puck update file to the device file system.", output);
            Assert.Contains("Ejecting the device file system.", output);
            Assert.Contains("Puck Update File Distribution Completed Successfully.", output);
            Assert.Equal(workspace_.BaseData, File.ReadAllBytes(Path.Combine(workspace_.DeviceFolder("DC0001"), "flash.bin")));
            // puck.bin must land in the storage folder of DC0001 with the same bytes that were
            // zipped.
            Assert.Equal(workspace_.PuckData, File.ReadAllBytes(Path.Combine(workspace_.DeviceFolder("DC0001"), "storage", "puck.bin")));
        }
    }
}
