/*
 * Runs the built program as a separate process and checks its usage text, its exit codes and the
 * ZalveVexLog file it writes under the workspace's logs folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalreviaFirmwareLoader.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UsageIsPrintedForAWrongNumberOfArgumentsAndForHelp()
        {
            Workspace workspace = new Workspace();
            string output;

            // No arguments gives exit code 1 along with the usage text.
            Assert.Equal(1, workspace.Run("", out output));
            Assert.Contains("Usage: ZalreviaFirmwareLoader.exe <updatefilepath>", output);
            Assert.Contains("Execution Complete. Return code 'InvalidNumberOfParameters'", output);
            Assert.Equal(1, workspace.Run("", out output, "DCE_1.0.0.0.zip", "DCE_1.0.0.1.zip"));
            Assert.Contains("Usage:", output);
            // -? asks for help, so the same text comes with exit code 0.
            Assert.Equal(0, workspace.Run("", out output, "-?"));
            Assert.Contains("Usage:", output);
            Assert.Contains("Execution Complete. Return code 'Success'", output);

            // The workspace is shared by all three runs, so its log holds both return codes.
            string log = string.Concat(Directory.GetFiles(Path.Combine(workspace.Folder, "logs"), "ZalveVexLog_*").Select(File.ReadAllText));
            Assert.Contains("Execution Complete. Return code 'Success'", log);
            Assert.Contains("Execution Complete. Return code 'InvalidNumberOfParameters'", log);
        }
    }
}
