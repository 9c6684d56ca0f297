/*
 * Updates two service-model XML configuration files under Program Files, a client file and then a
 * server file, and restarts a Windows service once the server file is saved. Main shows a warning
 * and waits for Enter before either update runs. Each update checks that its file exists, copies
 * it to a ".backup" sibling, loads it with LINQ to XML and edits elements in memory. It saves only
 * after every edit has succeeded, and any exception is caught, logged and printed, so a failure in
 * one step doesn't stop the next. The console and the trace log get the same messages, but the log
 * holds the full exception text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Xml.Linq;

namespace SIConfigFileUpdater
{
    class Program
    {
        static void Main()
        {
            Console.Title = "CymeFen SI 5.5 Config File Updater";
            Console.BackgroundColor = ConsoleColor.Blue;
            Console.ForegroundColor = ConsoleColor.White;
            Console.SetWindowSize(120, 50);
            Console.Clear();

            // The path is relative, so the log lands in the current working directory; AutoFlush
            // writes each entry at once, so the log stays complete even if the window is closed
            // mid-run.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener("SIConfigFileUpdater.log"));
            System.Diagnostics.Trace.AutoFlush = true;

            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("IMPORTANT MESSAGE:");
            Console.WriteLine("1. Before proceeding you must first close all opened CymeFen SI 5.5 windows.");
            Console.WriteLine("2. For Vista users, please make sure to choose \"Run as administrator\" when starting this utility.");
            Console.ForegroundColor = ConsoleColor.White;

            Console.WriteLine(string.Empty);
            Console.WriteLine("Press \"Enter\" key to start config file updates...");
            // Blocks until Enter so the user can close open windows first; nothing on disk is
            // touched before this point.
            Console.ReadLine();

            // Each update catches its own exceptions, so the server update runs whatever happened
            // to the client update.
            updateClientConfigFile();
            Console.WriteLine(string.Empty);
            updateServerConfigFile();
            Console.WriteLine(string.Empty);

            Console.WriteLine("Completed. Press \"Enter\" key to exit...");
            Console.ReadLine();
        }

        /// <summary>
        /// Points every client endpoint at one endpoint behavior with a raised object-graph limit
        /// and widens the size and timeouts of one named binding. It returns early, without a
        /// backup, when the file is missing or the navigator process is running.
        /// </summary>
        private static void updateClientConfigFile()
        {
            Console.WriteLine("[Client]");
            var programsPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string sysIntegratorPath = Path.Combine(programsPath, "CymeFen", "SI 5");
            var clientConfigFilePath = Path.Combine(sysIntegratorPath, "CymeFen.SystemIntegrator.Navigator.exe.config");
            if (!File.Exists(clientConfigFilePath))
            {
                System.Diagnostics.Trace.TraceInformation("CymeFen SI 5.5 client config file does not exist.");
                Console.WriteLine("CymeFen SI 5.5 client config file does not exist.");
                return;
            }

            try
            {
                // GetProcessesByName takes the process name without ".exe"; any running instance
                // stops the update before the backup, so the file is left untouched.
                var process = System.Diagnostics.Process.GetProcessesByName("CymeFen.SystemIntegrator.Navigator").FirstOrDefault();
                if (process != null)
                {
                    Console.WriteLine("Please close the SI Navigator. Cannot proceed client config update.");
                    return;
                }

                var backupFile = string.Format("{0}.backup", clientConfigFilePath);
                System.Diagnostics.Trace.TraceInformation("Backing up your CymeFen SI 5.5 client config file to \"{0}\"...", backupFile);
                Console.WriteLine("Backing up your CymeFen SI 5.5 client config file to \"{0}\"...", backupFile);
                // With overwrite set to true, each run replaces the previous backup with the file
                // as it is now, so a second run backs up the already updated file.
                File.Copy(clientConfigFilePath, backupFile, true);
                // Clears read-only and other attributes so that Save can overwrite the file.
                File.SetAttributes(clientConfigFilePath, FileAttributes.Normal);

                System.Diagnostics.Trace.TraceInformation("Starting to update CymeFen SI 5.5 client config file...");
                Console.WriteLine("Starting to update CymeFen SI 5.5 client config file...");
                var doc = XDocument.Load(clientConfigFilePath);
                // If the file has no system.serviceModel element, serviceModel is null and the
                // next line throws, which the catch reports before anything is saved.
                var serviceModel = doc.Descendants("system.serviceModel").FirstOrDefault();
                var behaviors = serviceModel.Descendants("behaviors").FirstOrDefault();
                // The whole first behaviors element is dropped, not merged, so any endpoint or
                // service behaviors it held are missing from the saved file.
                if (behaviors != null)
                    behaviors.Remove();

                behaviors = new XElement("behaviors");
                var endpointBehaviors = new XElement("endpointBehaviors");
                var behavior = new XElement("behavior");
                behavior.Add(new XAttribute("name", "DefaultClientBehavior"));
                var dataContractSerializer = new XElement("dataContractSerializer");
                // int.MaxValue is written into the attribute as the text 2147483647.
                dataContractSerializer.Add(new XAttribute("maxItemsInObjectGraph", int.MaxValue));
                behavior.Add(dataContractSerializer);
                endpointBehaviors.Add(behavior);
                behaviors.Add(endpointBehaviors);
                serviceModel.Add(behaviors);

                // Every endpoint under system.serviceModel is pointed at DefaultClientBehavior,
                // replacing any name it had; the old attribute is removed first because adding an
                // attribute the element already has throws.
                foreach (var endpoint in serviceModel.Descendants("endpoint"))
                {
                    var behaviorConfigurationAttr = endpoint.Attribute("behaviorConfiguration");
                    if (behaviorConfigurationAttr != null)
                        behaviorConfigurationAttr.Remove();

                    behaviorConfigurationAttr = new XAttribute("behaviorConfiguration", "DefaultClientBehavior");
                    endpoint.Add(behaviorConfigurationAttr);
                }

                // Unnamed bindings are passed over and absent attributes are added; if there is no
                // FileManagerService binding, the catch reports the error and the file on disk stays
                // as it was, since Save has not run.
                var fileManagerServiceBinding = serviceModel.Descendants("binding").Where(x => (string)x.Attribute("name") == "FileManagerService").FirstOrDefault();
                fileManagerServiceBinding.SetAttributeValue("maxReceivedMessageSize", 630000000);
                fileManagerServiceBinding.SetAttributeValue("sendTimeout", "00:15:00");
                fileManagerServiceBinding.SetAttributeValue("receiveTimeout", "00:15:00");

                doc.Save(clientConfigFilePath);

                System.Diagnostics.Trace.TraceInformation("Finished updating CymeFen SI 5.5 client config file.");
                Console.WriteLine("Finished updating CymeFen SI 5.5 client config file.");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error in updating CymeFen SI 5.5 client config file: {0}", ex.ToString());
                Console.WriteLine("Error in updating CymeFen SI 5.5 client config file: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Raises the object-graph limit in the first service behavior, widens one binding and the
        /// default transaction timeout, then restarts the service. Unlike the client update, it
        /// doesn't check for running processes before writing.
        /// </summary>
        private static void updateServerConfigFile()
        {
            Console.WriteLine("[Server]");
            var programsPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string sysIntegratorPath = Path.Combine(programsPath, "CymeFen", "SI 5", "Server");
            var serverConfigFilePath = Path.Combine(sysIntegratorPath, "CymeFen.Services.exe.config");
            if (!File.Exists(serverConfigFilePath))
            {
                System.Diagnostics.Trace.TraceInformation("CymeFen SI 5.5 server config file does not exist.");
                Console.WriteLine("CymeFen SI 5.5 server config file does not exist.");
                return;
            }

            try
            {
                var backupFile = string.Format("{0}.backup", serverConfigFilePath);
                System.Diagnostics.Trace.TraceInformation("Backing up your CymeFen SI 5.5 server config file to \"{0}\"...", backupFile);
                Console.WriteLine("Backing up your CymeFen SI 5.5 server config file to \"{0}\"...", backupFile);
                File.Copy(serverConfigFilePath, backupFile, true);
                File.SetAttributes(serverConfigFilePath, FileAttributes.Normal);

                System.Diagnostics.Trace.TraceInformation("Starting to update CymeFen SI 5.5 server config file...");
                Console.WriteLine("Starting to update CymeFen SI 5.5 server config file...");
                var doc = XDocument.Load(serverConfigFilePath);
                var serviceBehaviors = doc.Descendants("serviceBehaviors").FirstOrDefault();

                // Only the first behavior inside the first serviceBehaviors gets the setting, and
                // any others are left as they were; if either element is absent, the
                // NullReferenceException is caught below.
                var behavior = serviceBehaviors.Descendants("behavior").FirstOrDefault();
                var dataContractSerializer = behavior.Descendants("dataContractSerializer").FirstOrDefault();
                if (dataContractSerializer != null)
                    dataContractSerializer.Remove();

                dataContractSerializer = new XElement("dataContractSerializer");
                dataContractSerializer.Add(new XAttribute("maxItemsInObjectGraph", int.MaxValue));
                behavior.Add(dataContractSerializer);

                var serviceModel = doc.Descendants("system.serviceModel").FirstOrDefault();
                // Matched by the binding's name attribute, passing over unnamed bindings; absent
                // attributes are added. A missing StreamedTcpBinding throws NullReferenceException,
                // leaving the config unsaved after the backup was taken.
                var streamedTcpBinding = serviceModel.Descendants("binding").Where(x => (string)x.Attribute("name") == "StreamedTcpBinding").FirstOrDefault();
                streamedTcpBinding.SetAttributeValue("maxReceivedMessageSize", 630000000);
                streamedTcpBinding.SetAttributeValue("sendTimeout", "00:15:00");

                var systemTransactionsEl = doc.Descendants("system.transactions").FirstOrDefault();
                // Elements looks only at direct children of system.transactions; if no
                // defaultSettings child carries a timeout attribute, defaultSetting is null and
                // SetValue throws, so the file isn't saved.
                var defaultSetting = systemTransactionsEl.Elements("defaultSettings").Attributes("timeout").FirstOrDefault();
                // This changes an existing attribute only; unlike SetAttributeValue on the binding
                // above, it can't add a missing one.
                defaultSetting.SetValue("00:15:00");

                doc.Save(serverConfigFilePath);

                System.Diagnostics.Trace.TraceInformation("Finished updating CymeFen SI 5.5 server config file.");
                Console.WriteLine("Finished updating CymeFen SI 5.5 server config file.");
                // Runs only after Save has succeeded; restartService has its own try/catch, so a
                // failed restart isn't reported as a config failure.
                restartService();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error in updating CymeFen SI 5.5 server config file: {0}", ex.ToString());
                Console.WriteLine("Error in updating CymeFen SI 5.5 server config file: {0}", ex.Message);
            }
        }

        private static void restartService()
        {
            System.Diagnostics.Trace.TraceInformation("Restarting CymeFen System Integrator Services...");
            Console.WriteLine("\nRestarting CymeFen System Integrator Services...");

            try
            {
                // The using block disposes the service handle on every path, including when Stop,
                // WaitForStatus or Start throws.
                using (var service = new ServiceController("CymeFen.Services.exe"))
                {
                    // Stop is called only when the service is neither stopped nor stopping,
                    // because calling Stop on a stopped service throws InvalidOperationException;
                    // a service that is already stopping is simply waited on.
                    if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }
                    // Waits up to two minutes; if the service hasn't stopped by then,
                    // WaitForStatus throws a TimeoutException and Start is never reached.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));

                    // Start returns once the start request is sent, without waiting for the
                    // Running status, so the message below means only that a start was requested.
                    service.Start();

                    Console.WriteLine("Restarted CymeFen System Integrator Services.");
                    System.Diagnostics.Trace.TraceInformation("Restarted CymeFen System Integrator Services.");
                }
            }
            catch (Exception ex)
            {
                // A failed restart leaves the saved config in place; the new settings only take
                // effect once the service is restarted by hand.
                System.Diagnostics.Trace.TraceError("Attempt to restart the CymeFen System Integrator Services failed with exception: {0}", ex.ToString());
                Console.WriteLine("Attempt to restart the CymeFen System Integrator Services failed with exception: {0}", ex.Message);
                Console.WriteLine("Please try to restart the CymeFen System Integrator Services manually from Window Services Console (services.msc).");
            }
        }
    }
}
