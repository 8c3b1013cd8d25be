using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BelsaLio;
using Xunit;

// The program's MainController and loggers are singletons, and the stand-in devices are read
// from the environment: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreviaFirmwareLoader.Tests
{
    /// <summary>
    /// A folder of its own for each test, update packages in it, and runs of the built program.
    /// </summary>
    internal class Workspace
    {
        public const string Manifest = "<UpdateManifest Device=\"DENSICHEK\" ForceUpdate=\"false\">{0}</UpdateManifest>";
        public const string BaseFile = "<UpdateFile BoardType=\"DensiCHEK_Base\" FilePath=\"base.bin\" />";
        public const string PuckFile = "<UpdateFile BoardType=\"SmartPuck\" FilePath=\"puck.bin\" />";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zfl-tests", Guid.NewGuid().ToString("N"));
        public readonly byte[] BaseData = Data(5000, 1);
        public readonly byte[] PuckData = Data(3000, 2);

        public Workspace()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
        }

        public string DeviceFolder(string serialNumber)
        {
            return Path.Combine(Folder, "devices", serialNumber);
        }

        /// <summary>
        /// Zips the manifest text (none if null) with base.bin and puck.bin.
        /// </summary>
        public string Package(string name, string manifest, params string[] files)
        {
            string path = Path.Combine(Folder, name);
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                if (null != manifest)
                {
                    Add(zip, "manifest.xml", Encoding.UTF8.GetBytes(manifest));
                }
                foreach (string file in files)
                {
                    Add(zip, file, ("base.bin" == file) ? BaseData : PuckData);
                }
            }
            return path;
        }

        /// <summary>
        /// Runs the built program under Mono, in this folder, with these stand-in devices.
        /// </summary>
        public int Run(string devices, out string output, params string[] args)
        {
            string exe = typeof(MainController).Assembly.Location;
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Folder;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Folder, "tmp");
            info.EnvironmentVariables["DENSICHEK_STANDIN"] = devices;
            info.EnvironmentVariables["DENSICHEK_STANDIN_DIR"] = Path.Combine(Folder, "devices");
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Folder, "tmp")));
                return process.ExitCode;
            }
        }

        private static void Add(ZipArchive zip, string name, byte[] data)
        {
            using (Stream stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private static byte[] Data(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
