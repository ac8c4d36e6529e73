/*
 * Runs the Windows service. On start it builds the controller that drives CoreDNS, WireGuard and
 * routes, then hands it to the named pipe server that takes client requests. It then removes any
 * WireGuard services and the CoreDNS plug-in left from an earlier run. On stop it removes them
 * again and blocks until the removal finishes.
 */
using Microsoft.Win32;
using SecureEdgeService.Service;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace SecureEdgeService
{
    public partial class JalleRia : ServiceBase
    {
        /// <summary>
        /// Key name created directly under HKEY_CLASSES_ROOT by
        /// CreateCustomUriSchemeTestRegistryKeys.
        /// </summary>
        private const string CustomUriScheme = "com.obvenia.secure-edge";

        private INamedPipeCommunicationService namedPipeCommunicationService;
        private CentralControllerService centralControllerService;

        public JalleRia()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // The controller must exist before the pipe server is built, because that server's
            // constructor starts listening at once and sends requests to it.
            centralControllerService = new CentralControllerService(EventLog);
            namedPipeCommunicationService = new NamedPipeCommunicationService(EventLog, centralControllerService);

            // Runs synchronously inside OnStart, so the service reports that it has started only
            // after leftover tunnel services have been handled.
            RemoveDependencies(true);
        }

        /// <summary>
        /// Creates a registry key for our custom URI protocol
        /// </summary>
        public void CreateCustomUriSchemeTestRegistryKeys(string testValue)
        {
            RegistryKey classesRootRegKey = Registry.ClassesRoot;

            // CreateSubKey opens the key if it already exists, so repeated calls just overwrite
            // the Test value.
            RegistryKey customUriRegKey = classesRootRegKey.CreateSubKey(CustomUriScheme);
            customUriRegKey.SetValue("Test", testValue, RegistryValueKind.String);

            classesRootRegKey.Dispose();
            customUriRegKey.Dispose();
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry("Service sent stop command");
            
            RemoveDependencies(false);
        }

        private void RemoveDependencies(bool isStartup)
        {
            string messageOnFail = "Some dependent services were not removed during service " + (isStartup ? "startup" : "shutdown") + ", and will have to be removed manually.";
            Task<bool> removeTask = centralControllerService.RemoveDependentServices();
            // Blocks the calling thread until every installed config has been tried. A false
            // result only logs an error and never aborts startup or shutdown.
            removeTask.Wait();
            if (!removeTask.Result)
            {
                EventLog.WriteEntry(messageOnFail, EventLogEntryType.Error);
            }
            base.OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
