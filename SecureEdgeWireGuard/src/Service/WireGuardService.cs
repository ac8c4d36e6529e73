/*
 * Manages one Windows service per organization's WireGuard tunnel, each named by a fixed prefix
 * plus the org code and handled through the injected service manager. Add writes the tunnel config
 * beside the assembly, limits the file's access to the current account, and registers a service
 * whose command line reruns this executable with that file path, which Program then hands to Run.
 * Remove unregisters the service and deletes the config only if that succeeded. Listing reverses
 * the naming by stripping the prefix from installed service names.
 */
using SecureEdgeShared.Model;
using SecureEdgeShared.Service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace SecureEdgeWireGuard.Service
{
    public class WireGuardService : IWireGuardService
    {
        /// <summary>
        /// Every method builds service names as this prefix plus org code, so for org code "ABC"
        /// the service is the prefix followed by "ABC", and listing strips it back to "ABC".
        /// </summary>
        private const string ServiceNamePrefix = "QuaraRioTunnel$";
        private const string ServiceDisplayNamePrefix = "Obvenia Secure Edge WireGuard Tunnel: ";
        private readonly EventLog eventLog;
        private readonly IServiceManagerService serviceManagerService;

        /// <summary>
        /// Native entry point in tunnel.dll; the config path is marshalled as a UTF-16 string.
        /// </summary>
        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        public WireGuardService(EventLog eventLog, IServiceManagerService serviceManagerService)
        {
            this.eventLog = eventLog;
            this.serviceManagerService = serviceManagerService;
        }

        public async Task<IList<string>> GetInstalledServiceConfigOrgCodes()
        {
            var serviceNames = await serviceManagerService.GetAllServiceNames();
            var orgCodes = new List<string>();
            foreach (var serviceName in serviceNames)
            {
                // Services without the prefix are skipped, so the list is empty when no tunnel is
                // installed.
                if (serviceName.StartsWith(ServiceNamePrefix))
                {
                    orgCodes.Add(serviceName.Substring(ServiceNamePrefix.Length));
                }
            }
            return orgCodes;
        }

        public bool IsWireGuardServiceRunning(WireGuardConfig config)
        {
            // Running state is looked up by the same prefixed name Add registered.
            var serviceName = ServiceNamePrefix + config.OrgCode;
            return serviceManagerService.IsServiceRunning(serviceName);
        }

        public async Task<Exception> Add(WireGuardConfig config, string privateKey)
        {
            return await Task.Run(async () =>
            {
                // The assembly path serves both as the config file's directory and as the program
                // the service will launch.
                var executingAssemblyPath = this.GetType().Assembly.Location;
                var executionDirectory = Path.GetDirectoryName(executingAssemblyPath);
                var configFilePath = Path.Combine(executionDirectory, config.OrgCode + ".conf");
                eventLog.WriteEntry("Writing config file to disk");
                File.WriteAllText(configFilePath, config.ToWgQuickConfig(privateKey));

                var serviceName = ServiceNamePrefix + config.OrgCode;
                var serviceDisplayName = ServiceDisplayNamePrefix + config.OrgCode;
                var serviceDescription = "Handles the connection for Obvenia Secure Edge VPN: " + config.Name;
                // Both paths are quoted so spaces survive, and the config path becomes the args[0]
                // Program reads when the service starts.
                var servicePath = string.Format("\"{0}\" \"{1}\"", executingAssemblyPath, configFilePath);

                // Access, owner and group sections are loaded so all three can be rewritten
                // together.
                var fileSecurity = new FileSecurity(configFilePath, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                var owner = new NTAccount(Environment.UserName);
                fileSecurity.SetOwner(owner);
                // The file holds the private key: only its owner, this service's account, may open it
                fileSecurity.SetAccessRuleProtection(true, false);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(configFilePath, fileSecurity);

                // On failure the config file is deleted, so no key file is left without a
                // registered service.
                var result = await serviceManagerService.AddService(servicePath, serviceName, serviceDisplayName, "nsi", serviceDescription);
                if (result != null && File.Exists(configFilePath))
                {
                    eventLog.WriteEntry("Exception encountered adding service " + serviceName + ", removing config file from disk", EventLogEntryType.Error);
                    File.Delete(configFilePath);
                }

                return result;
            });
        }

        public async Task<Exception> Remove(string configOrgCode)
        {
            return await Task.Run(async () =>
            {
                // The directory comes from the running process's executable, and the file name
                // follows the org-code pattern Add used.
                var executionDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                var configFilePath = Path.Combine(executionDirectory, configOrgCode + ".conf");

                var serviceName = ServiceNamePrefix + configOrgCode;
                var result = await serviceManagerService.RemoveService(serviceName);

                // If removal fails the config stays, matching the service that is still
                // registered.
                if (result == null)
                {
                    eventLog.WriteEntry("Removing config file from disk");
                    File.Delete(configFilePath);
                }

                return result;
            });
        }

        public async Task<Exception> StartIfNeeded(string configOrgCode)
        {
            // The start-if-needed result, null or Exception, is passed back unchanged.
            return await Task.Run(async () =>
            {
                var serviceName = ServiceNamePrefix + configOrgCode;
                return await serviceManagerService.StartServiceIfNeeded(serviceName);
            });
        }
    }
}
