/*
 * Installs, removes and checks a Windows service that reruns the current executable with a
 * generated CoreDNS configuration file, and flushes the system DNS cache. AddCoreDnsPlugIn builds
 * that file from a WireGuard configuration. It asks Windows for the best route to the first peer's
 * endpoint, takes that interface's IPv4 gateway and a gateway derived from the VPN address, writes
 * the text next to the assembly and registers the service. Service listing, starting and removal
 * go through the injected service manager. When the service process starts, the native Run entry
 * point executes the config.
 */
using System;
using System.Collections.Generic;
using SecureEdgeShared.Service;
using SecureEdgeShared.Model;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Vanara.PInvoke;
using System.Net;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SecureEdgeCoreDns.Service
{
    /// <summary>
    /// Operations return a captured Exception, or null on success, instead of throwing for most
    /// failures.
    /// </summary>
    public interface ICoreDnsService
    {
        Task<bool> IsCoreDnsPlugInInstalled();
        bool IsCoreDnsPluginRunning();
        Task<Exception> AddCoreDnsPlugIn(WireGuardConfig config);
        Task<Exception> RemoveCoreDnsPlugIn();
        Task<Exception> FlushDnsCache();
        Task<Exception> StartCoreDnsPlugInIfNeeded();
    }

    public class CoreDnsService : ICoreDnsService{
        private const string CoreDNSServiceName = "MiroRioPlugIn";
        private const string CoreDNSServiceDisplayName = "Obvenia Secure Edge CoreDNS Plug-in";

        private readonly EventLog eventLog;

        private readonly IServiceManagerService serviceManagerService;
        /// <summary>
        /// Calls the native CorednsService export with the config path marshalled as a UTF-16
        /// string; Program.Main calls this with the path that the service command line passes as
        /// args[0].
        /// </summary>
        [DllImport("coredns.dll", EntryPoint = "CorednsService", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        /// <summary>
        /// The match is exact and case-sensitive against the full list of service names from the
        /// service manager.
        /// </summary>
        public async Task<bool> IsCoreDnsPlugInInstalled()
        {
            var serviceNames = await serviceManagerService.GetAllServiceNames();
            bool found = false;

            foreach (var serviceName in serviceNames) {
                if (serviceName == CoreDNSServiceName)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        public bool IsCoreDnsPluginRunning()
        {
            return serviceManagerService.IsServiceRunning(CoreDNSServiceName);
        }

        public CoreDnsService(EventLog eventLog, IServiceManagerService serviceManagerService)
        {
            this.eventLog = eventLog;
            this.serviceManagerService = serviceManagerService;
        }

        /// <summary>
        /// Runs on the thread pool and returns null on success. Reading the first peer's endpoint
        /// happens before the try, so an empty peer list faults the task instead of being returned.
        /// </summary>
        public async Task<Exception> AddCoreDnsPlugIn(WireGuardConfig config)
        {
            return await Task.Run(async () => {
                string concentratorIp = config.Peers[0].Endpoint.Ip;

                string serviceCaller = GetType().Assembly.Location;
                string assemblyFolderPath = Path.GetDirectoryName(serviceCaller);
                // The service command line points at this file, so the service process reads it
                // from the folder of this assembly.
                string configFilePath = Path.Combine(assemblyFolderPath, "coredns.conf");

                Exception exception = null;

                try
                {
                    eventLog.WriteEntry("Writing coredns config file to disk");
                    // The first interface address gives the VPN-side gateway, and
                    // GetLocalInterface may throw here if no matching gateway is found; the catch
                    // below turns that into the returned exception.
                    var corednsConfig = CreateCoreDnsConfig(concentratorIp, config.Interface.Addresses[0], config.Interface.DnsServers);
                    File.WriteAllText(configFilePath, corednsConfig);

                    // Both paths are quoted so folders with spaces survive, giving a command line
                    // like "C:\x\app.exe" "C:\x\coredns.conf".
                    var binaryPathName = string.Format("\"{0}\" \"{1}\"", serviceCaller, configFilePath);
                    // Passed to the service manager as the dependency argument for the new
                    // service.
                    var depends = "Dnscache";
                    var description = "Handles domain based VPN routing for Obvenia Secure Edge";

                    var fileSecurity = new FileSecurity(configFilePath, AccessControlSections.Access |
                                AccessControlSections.Owner | AccessControlSections.Group);
                    fileSecurity.SetOwner(new NTAccount(Environment.UserName));

                    exception = await serviceManagerService.AddService(binaryPathName, CoreDNSServiceName, CoreDNSServiceDisplayName, depends, description);
                    // The config file is deleted only when AddService reports an error; when an
                    // exception is thrown instead, the catch below leaves the written file in
                    // place.
                    if (exception != null && File.Exists(configFilePath))
                    {
                        eventLog.WriteEntry($"Exception encountered while adding CoreDNS service, removing config file from disk\n" + exception.ToString(), EventLogEntryType.Error);
                        File.Delete(configFilePath);
                    }
                }
                catch(Exception ex)
                {
                    eventLog.WriteEntry($"Exception encountered while trying to add CoreDNS service: {concentratorIp}\n{ex.ToString()}", EventLogEntryType.Error);
                    exception = ex;
                }

                return exception;
            });
        }

        /// <summary>
        /// The config path comes from the running process's main module folder, and the file is
        /// deleted only after the service removal succeeds.
        /// </summary>
        public async Task<Exception> RemoveCoreDnsPlugIn()
        {
            return await Task.Run(async () => {
                string binaryPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string configFilePath = Path.Combine(binaryPath, "coredns.conf");
                Exception exception = await serviceManagerService.RemoveService(CoreDNSServiceName);
                if(exception == null && File.Exists(configFilePath))
                {
                    eventLog.WriteEntry($"Removing CoreDNS config file from disk");
                    File.Delete(configFilePath);
                }
                return exception;
            });
        }

        /// <summary>
        /// Starts cmd.exe from the system directory with an absolute path to ipconfig, then blocks
        /// until it exits. The exit code is only logged and does not count as failure; start errors
        /// are returned instead.
        /// </summary>
        public async Task<Exception> FlushDnsCache()
        {
            return await Task.Run(() => {
                Exception exception = null;
                try
                {
                    var systemFolder = Environment.SystemDirectory;
                    var flushProcessStartInfo = new ProcessStartInfo()
                    {
                        Arguments = $"/C \"\"" + systemFolder + "\\ipconfig\" /flushdns\"",
                        CreateNoWindow = true,
                        FileName = "\"" + systemFolder + "\\cmd.exe\"",
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var proc = new Process() { StartInfo = flushProcessStartInfo })
                    {
                        proc.Start();
                        proc.WaitForExit();
                        eventLog.WriteEntry("DNS flush process finished: " + proc.ExitCode);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                return exception;
            });
        }

        public async Task<Exception> StartCoreDnsPlugInIfNeeded()
        {
            // All of the decision about whether a start is needed is made by the service manager.
            return await Task.Run(async () => { return await serviceManagerService.StartServiceIfNeeded(CoreDNSServiceName); });
        }

        /// <summary>
        /// Asks Windows for the index of the interface used to reach the concentrator, then scans
        /// interfaces that support IPv4 for one whose IPv4 or IPv6 index equals it. It returns that
        /// interface's first IPv4 gateway, not its own address, and throws if none is found.
        /// </summary>
        private IPAddress GetLocalInterface(string concentratorIp)
        {
            var addrBytes = IPAddress.Parse(concentratorIp).GetAddressBytes();
            var inAddr = new Vanara.PInvoke.Ws2_32.IN_ADDR(addrBytes);
            var result = IpHlpApi.GetBestInterface(inAddr, out var index);
            result.ThrowIfFailed();

            eventLog.WriteEntry($"Index for best interface: {index}");
            IPAddress bestInterfaceIp = null;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties props = ni.GetIPProperties();
                if (props != null && ni.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IPv4InterfaceProperties ip4 = null;
                    IPv6InterfaceProperties ip6 = null;
                    // Property lookups can throw for some adapters, so each one is logged and left
                    // null so that the scan can continue.
                    try { ip4 = props.GetIPv4Properties(); } catch(Exception ex)
                    {
                        eventLog.WriteEntry($"Caught exception getting IPv4 properties for interface {ni.Name}\n{ex.ToString()}");
                    }
                    try
                    {
                        ip6 = props.GetIPv6Properties();
                    }
                    catch (Exception ex)
                    {
                        eventLog.WriteEntry($"Caught exception getting IPv6 properties for interface {ni.Name}\n{ex.ToString()}");
                    }
                    if(ip4 != null || ip6 != null)
                    {
                        var ip4Index = ip4?.Index;
                        var ip6Index = ip6?.Index;
                        if(ip4Index == ip6Index)
                        {
                            eventLog.WriteEntry($"Interface {ni.Name} index: {ip4?.Index}");
                        }
                        else
                        {
                            eventLog.WriteEntry($"Interface {ni.Name}IPv4 Properties Index: {ip4?.Index}");
                            eventLog.WriteEntry($"Interface {ni.Name}IPv6 Properties Index: {ip6?.Index}");
                        }
                    }
                    else
                    {
                        eventLog.WriteEntry($"No IP properties for interface {ni.Name}");
                    }

                    // The loop stops at the first interface with a matching index, even when that
                    // interface has no IPv4 gateway, which then leads to the throw below.
                    if((ip4 != null && ip4.Index == index) || (ip6 != null && ip6.Index == index))
                    {
                        eventLog.WriteEntry("Found interface with best interface index: " + ni.Name);
                        foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                        {
                            eventLog.WriteEntry($"Considering gateway {gw?.Address}");
                            if(gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                eventLog.WriteEntry($"Using gateway {gw.Address?.ToString()}");
                                bestInterfaceIp = gw.Address;
                                break;
                            }
                        }
                        break;
                    }
                }
            }

            if(bestInterfaceIp == null)
            {
                throw new NullReferenceException("Could not determine local interface for connecting to concentrator IP");
            }
            return bestInterfaceIp;
        }

        private string CreateCoreDnsConfig(string concentratorIp, AddressAndSubnetMask vpnInterfaceAddress, IList<string> dnsAddresses)
        {
            var localIfaceAddress = GetLocalInterface(concentratorIp);

            List<string> gateways = new List<string>
            {
                GetGatewayAddress(vpnInterfaceAddress),
            };

            // Inserting at index 1 of a one-item list appends, so the VPN gateway is gateway 0x1
            // and the local gateway is gateway 0x2.
            gateways.Insert(1, localIfaceAddress.ToString());

            var config = new StringBuilder(".:53 {\n\tlog\n\tbind 127.0.0.1\n\tforward .");
            foreach (var dnsAddress in dnsAddresses)
            {
                config.Append(" " + dnsAddress);
            }
            config.Append(" {\n\t\tpassthrough\n\t}" + "\n\troutemanager_client {\n");
            for (var i = 0; i < gateways.Count; i++)
            {
                var gateway = gateways[i];
                // The label is "0x" followed by the decimal position, which reads as the same
                // value only for positions 1 to 9.
                config.Append("\t\tgateway 0x" + (i + 1) + " " + gateway + "\n");
            }

            config.Append("\t}\n}");
            return config.ToString();
        }

        private string GetGatewayAddress(AddressAndSubnetMask addressAndSubnetMask)
        {
            // Reversing the network-order bytes makes the integer's numeric value match the dotted
            // address on a little-endian host, so the mask lines up with the leading octets.
            var address = BitConverter.ToUInt32(IPAddress.Parse(addressAndSubnetMask.Ip).GetAddressBytes().Reverse().ToArray(), 0);
            var mask = uint.MaxValue << (32 - addressAndSubnetMask.Mask);
            var gatewayAddress = BitConverter.GetBytes(address & mask).Reverse().ToArray();
            // The byte cast wraps, so a masked last octet of 255 becomes 0 rather than carrying
            // into the third octet.
            gatewayAddress[3] = (byte)(gatewayAddress[3] + 1);
            return new IPAddress(gatewayAddress).ToString();
        }
    }
}
