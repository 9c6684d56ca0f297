using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SIConfigFileUpdater.Tests
{
    /// <summary>
    /// Runs the built program with mono as a user does, in a fresh working directory that stands
    /// for Program Files, and reads its output and the files it leaves.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string workDir = Path.Combine(Path.GetTempPath(), "SIConfigFileUpdater.Tests." + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(workDir);
        }

        public void Dispose()
        {
            Directory.Delete(workDir, true);
        }

        private string run()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SIConfigFileUpdater.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write("\n\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the program did not exit");
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void StartReportsMissingConfigFilesAndLogsThem()
        {
            var output = run();

            Assert.Contains("IMPORTANT MESSAGE:", output);
            Assert.Contains("CymeFen SI 5.5 client config file does not exist.", output);
            Assert.Contains("CymeFen SI 5.5 server config file does not exist.", output);
            Assert.Contains("Completed.", output);
            var log = File.ReadAllText(Path.Combine(workDir, "SIConfigFileUpdater.log"));
            Assert.Contains("client config file does not exist.", log);
            Assert.Contains("server config file does not exist.", log);
        }
    }
}
