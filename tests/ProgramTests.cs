/*
 * Runs the built updater under mono in a per-test temporary directory and checks its console
 * output, its log file, the backups it makes and the rewritten XML. Each test lays out config
 * files with writeConfig, calls run, and then inspects what is left. The constructor creates the
 * directory and Dispose deletes it, so each test starts empty. Service restarts are seen through a
 * status file in the working directory that ServiceController reads and writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SIConfigFileUpdater.Tests
{
    /// <summary>
    /// Runs the built program with mono as a user does, in a fresh working directory that stands
    /// for Program Files, and reads its output and the files it leaves.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so parallel tests and reruns each
        /// get their own directory.
        /// </summary>
        private readonly string workDir = Path.Combine(Path.GetTempPath(), "SIConfigFileUpdater.Tests." + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(workDir);
        }

        public void Dispose()
        {
            // The recursive delete removes the configs, backups, log and any copied binary with
            // the directory.
            Directory.Delete(workDir, true);
        }

        /// <summary>
        /// The first binding has no name and must stay as it is. The named binding is the one the
        /// update targets. The second endpoint has no behaviorConfiguration, yet the test expects
        /// it to end up with DefaultClientBehavior too.
        /// </summary>
        private const string clientConfig =
@"<configuration>
  <system.serviceModel>
    <behaviors>
      <endpointBehaviors>
        <behavior name=""OldBehavior""><dataContractSerializer maxItemsInObjectGraph=""65536"" /></behavior>
      </endpointBehaviors>
    </behaviors>
    <bindings>
      <netTcpBinding>
        <binding maxReceivedMessageSize=""65536"" sendTimeout=""00:01:00"" receiveTimeout=""00:10:00"" />
        <binding name=""FileManagerService"" maxReceivedMessageSize=""65536"" sendTimeout=""00:01:00"" />
      </netTcpBinding>
    </bindings>
    <client>
      <endpoint address=""net.tcp://localhost:8000/files"" binding=""netTcpBinding"" bindingConfiguration=""FileManagerService"" contract=""IFileManager"" behaviorConfiguration=""OldBehavior"" />
      <endpoint address=""net.tcp://localhost:8000/other"" binding=""netTcpBinding"" contract=""IOther"" />
    </client>
  </system.serviceModel>
</configuration>";

        /// <summary>
        /// Only the first behavior has a dataContractSerializer, and the second must still lack one
        /// afterwards. The last binding and defaultSettings are the values the test expects to be
        /// raised.
        /// </summary>
        private const string serverConfig =
@"<configuration>
  <system.serviceModel>
    <behaviors>
      <serviceBehaviors>
        <behavior name=""First""><serviceMetadata /><dataContractSerializer maxItemsInObjectGraph=""65536"" /></behavior>
        <behavior name=""Second""><serviceMetadata /></behavior>
      </serviceBehaviors>
    </behaviors>
    <bindings>
      <netTcpBinding>
        <binding />
        <binding name=""StreamedTcpBinding"" transferMode=""Streamed"" maxReceivedMessageSize=""65536"" />
      </netTcpBinding>
    </bindings>
  </system.serviceModel>
  <system.transactions>
    <defaultSettings timeout=""00:01:00"" />
  </system.transactions>
</configuration>";

        /// <summary>
        /// With an empty folder, Path.Combine yields the install folder itself, so the client
        /// config sits one level above Server. It returns the full path so tests can read both the
        /// file and path + ".backup".
        /// </summary>
        private string writeConfig(string folder, string fileName, string content)
        {
            var dir = Path.Combine(workDir, "CymeFen", "SI 5", folder);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            File.WriteAllText(path, content);
            return path;
        }

        private string writeClientConfig(string content)
        {
            return writeConfig(string.Empty, "CymeFen.SystemIntegrator.Navigator.exe.config", content);
        }

        private string writeServerConfig()
        {
            return writeConfig("Server", "CymeFen.Services.exe.config", serverConfig);
        }

        private string run()
        {
            // The exe sits beside the test assembly, and it is quoted so a path with spaces stays
            // one argument.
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
                // Two newlines are queued and stdin is then closed, so the program's line reads
                // return instead of waiting on a console.
                process.StandardInput.Write("\n\n");
                process.StandardInput.Close();
                // Reading all output before waiting avoids a hang when a full pipe buffer would
                // block the child.
                var output = process.StandardOutput.ReadToEnd();
                // Exit code 0 is expected even when an update reports an error, as
                // ClientErrorsLeaveClientFileUnchanged shows.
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
            // The log is written to the working directory, next to where the program runs.
            var log = File.ReadAllText(Path.Combine(workDir, "SIConfigFileUpdater.log"));
            Assert.Contains("client config file does not exist.", log);
            Assert.Contains("server config file does not exist.", log);
        }

        [Fact]
        public void ClientUpdatePointsEveryEndpointAtDefaultClientBehavior()
        {
            var path = writeClientConfig(clientConfig);

            var output = run();

            Assert.Contains("Finished updating CymeFen SI 5.5 client config file.", output);
            // The backup must match the original exactly, character for character.
            Assert.Equal(clientConfig, File.ReadAllText(path + ".backup"));
            var serviceModel = XDocument.Load(path).Root.Element("system.serviceModel");
            var behavior = serviceModel.Elements("behaviors").Single().Element("endpointBehaviors").Elements("behavior").Single();
            Assert.Equal("DefaultClientBehavior", (string)behavior.Attribute("name"));
            // 2147483647 is int.MaxValue.
            Assert.Equal("2147483647", (string)behavior.Element("dataContractSerializer").Attribute("maxItemsInObjectGraph"));
            Assert.All(serviceModel.Descendants("endpoint"), e => Assert.Equal("DefaultClientBehavior", (string)e.Attribute("behaviorConfiguration")));
            var bindings = serviceModel.Descendants("binding").ToList();
            // bindings[1] is the named FileManagerService binding, and 630000000 and 00:15:00 are
            // the raised limits.
            Assert.Equal("630000000", (string)bindings[1].Attribute("maxReceivedMessageSize"));
            Assert.Equal("00:15:00", (string)bindings[1].Attribute("sendTimeout"));
            // The named binding had no receiveTimeout in the fixture, so this attribute has to be
            // added.
            Assert.Equal("00:15:00", (string)bindings[1].Attribute("receiveTimeout"));
            // DeepEquals shows that the unnamed binding, including its own receiveTimeout, was
            // left untouched.
            Assert.True(XNode.DeepEquals(XElement.Parse(clientConfig).Descendants("binding").First(), bindings[0]));
        }

        [Fact]
        public void ServerUpdateRaisesFirstBehaviorBindingAndTransactionLimits()
        {
            var path = writeServerConfig();

            var output = run();

            Assert.Contains("Finished updating CymeFen SI 5.5 server config file.", output);
            Assert.Equal(serverConfig, File.ReadAllText(path + ".backup"));
            var doc = XDocument.Load(path);
            var behaviors = doc.Descendants("serviceBehaviors").Single().Elements("behavior").ToList();
            Assert.Equal("2147483647", (string)behaviors[0].Elements("dataContractSerializer").Single().Attribute("maxItemsInObjectGraph"));
            Assert.Empty(behaviors[1].Elements("dataContractSerializer"));
            // Last() picks StreamedTcpBinding; the empty first binding is not checked.
            var binding = doc.Descendants("binding").Last();
            Assert.Equal("630000000", (string)binding.Attribute("maxReceivedMessageSize"));
            Assert.Equal("00:15:00", (string)binding.Attribute("sendTimeout"));
            Assert.Equal("00:15:00", (string)doc.Descendants("defaultSettings").Single().Attribute("timeout"));
            // No service status file: the service is not installed, so the restart fails after the save.
            Assert.Contains("Attempt to restart the CymeFen System Integrator Services failed with exception:", output);
            Assert.Contains("Please try to restart the CymeFen System Integrator Services manually", output);
        }

        [Fact]
        public void ClientErrorsLeaveClientFileUnchanged()
        {
            // No FileManagerService binding: the client step reports an error, the server step still saves.
            var clientPath = writeClientConfig(clientConfig.Replace("FileManagerService", "Renamed"));
            var serverPath = writeServerConfig();

            var output = run();

            Assert.Contains("Error in updating CymeFen SI 5.5 client config file:", output);
            // The client file keeps its edited content unchanged.
            Assert.Equal(clientConfig.Replace("FileManagerService", "Renamed"), File.ReadAllText(clientPath));
            Assert.Contains("Finished updating CymeFen SI 5.5 server config file.", output);
            // The server file still changes even though the client step failed.
            Assert.NotEqual(serverConfig, File.ReadAllText(serverPath));

            // A running Navigator stops the client step before anything is written.
            writeClientConfig(clientConfig);
            // /bin/sleep is copied under the Navigator's name, so a process with that name is
            // running while run executes.
            var navigator = Path.Combine(workDir, "CymeFen.SystemIntegrator.Navigator");
            File.Copy("/bin/sleep", navigator);
            // Sleeping 60 seconds keeps it alive through the run, whose wait is also 60 seconds.
            using (var process = Process.Start(new ProcessStartInfo(navigator, "60") { UseShellExecute = false }))
            {
                try
                {
                    output = run();
                }
                finally
                {
                    // The kill sits in finally so the process never outlives a failed assertion.
                    // The wait lets the process end before Dispose deletes the directory that
                    // holds its binary.
                    process.Kill();
                    process.WaitForExit();
                }
            }

            Assert.Contains("Please close the SI Navigator. Cannot proceed client config update.", output);
            // clientPath was rewritten with the original content above, so equality means nothing
            // was written while the Navigator ran.
            Assert.Equal(clientConfig, File.ReadAllText(clientPath));
        }

        [Fact]
        public void ServerUpdateRestartsTheService()
        {
            writeServerConfig();
            // The name is the service name plus ".service", which is the file ServiceController
            // checks for.
            var statusFile = Path.Combine(workDir, "CymeFen.Services.exe.service");
            // "Running" lets Stop write Stopped, after which Start succeeds, because Start throws
            // unless the status is Stopped.
            File.WriteAllText(statusFile, "Running");

            var output = run();

            Assert.Contains("Restarted CymeFen System Integrator Services.", output);
            // Running at the end means both Stop and Start happened, in that order.
            Assert.Equal("Running", File.ReadAllText(statusFile));
        }
    }
}
