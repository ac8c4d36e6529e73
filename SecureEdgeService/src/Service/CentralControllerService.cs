/*
 * Carries out the connect, disconnect and status requests that reach the service over the named
 * pipe. Connect works in three stages: add the CoreDNS plug-in, add the WireGuard tunnel service,
 * then add routes for the peers' allowed IPs. If a later stage fails, the earlier stages are
 * undone in reverse order. Disconnect removes the tunnel and then the plug-in, and re-adds both if
 * either step fails. A second, client-side pipe to the running tunnel is opened by
 * StartWireGuardTunnelPipe and kept in two fields. LocalHistoryCheck then reads traffic counters
 * over that pipe, so it depends on the pipe having been opened first.
 */
using SecureEdgeCoreDns.Service;
using SecureEdgeShared.Model;
using SecureEdgeWireGuard.Service;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SecureEdgeShared.Service;
using Vanara.PInvoke;
using static Vanara.PInvoke.IpHlpApi;
using static Vanara.PInvoke.Ws2_32;
using System.IO.Pipes;
using System.IO;
using System.Collections.Generic;

namespace SecureEdgeService.Service
{
    public class CentralControllerService
    {
        /// <summary>
        /// Shared with the child services, so all of their messages go to the service's own event
        /// log.
        /// </summary>
        private readonly EventLog eventLog;
        private readonly IServiceManagerService serviceManagerService;
        private readonly ICoreDnsService coreDnsService;
        private readonly IWireGuardService wireGuardService;

        /// <summary>
        /// Client end of the running tunnel's pipe. Set by StartWireGuardTunnelPipe, released by
        /// WireGuardNamedPipeCleanup, and written by LocalHistoryCheck.
        /// </summary>
        private NamedPipeClientStream tunnelServiceNamedPipeClientStream;
        private StreamReader tunnelServiceNamedPipeStreamReader;

        public CentralControllerService(EventLog eventLog)
        {
            eventLog.WriteEntry("Initializing central controller service");
            this.eventLog = eventLog;
            serviceManagerService = new ServiceManagerService(eventLog);
            coreDnsService = new CoreDnsService(eventLog, serviceManagerService);
            wireGuardService = new WireGuardService(eventLog, serviceManagerService);
        }

        public async Task<ServiceResponseMessage> GetConnectionState(WireGuardConfig config)
        {
            // Connected only when both the CoreDNS plug-in and this config's tunnel service are
            // running. The && skips the WireGuard check once CoreDNS is found not running. The
            // method has no await, so it completes synchronously.
            bool isConnected = coreDnsService.IsCoreDnsPluginRunning() && wireGuardService.IsWireGuardServiceRunning(config);

            return new ServiceResponseMessage()
            {
                MessageType = isConnected ? ResponseMessageType.Connected : ResponseMessageType.Disconnected
            };
        }

        public async Task<ServiceResponseMessage> Connect(WireGuardConfig config, string wireGuardPrivateKey)
        {
            // Starts out as Disconnected, and every failure path returns it unchanged.
            ServiceResponseMessage resultMessage = new ServiceResponseMessage()
            {
                MessageType = ResponseMessageType.Disconnected
            };

            eventLog.WriteEntry("SecureEdgeService.Connect Updating CoreDNS", EventLogEntryType.Information);
            // CoreDNS comes first. If it fails, nothing else has been touched, so there is nothing
            // to roll back.
            Exception error = await UpdateCoreDNS(true, config);

            if (error == null)
            {
                eventLog.WriteEntry($"SecureEdgeService.Connect Adding config {config.OrgCode} ({config.Name})", EventLogEntryType.Information);
                bool configInstalled = false;
                // Adding the config creates the tunnel interface whose alias InstallRoutes looks
                // up, so routes can only be installed after this step succeeds.
                error = await wireGuardService.Add(config, wireGuardPrivateKey);

                if (error == null)
                {
                    configInstalled = true;
                }
                else
                {
                    eventLog.WriteEntry($"Failed to add config: {config.OrgCode}. With exception {error.Message}", EventLogEntryType.Error);
                }

                if (error == null)
                {
                    try
                    {
                        eventLog.WriteEntry($"SecureEdgeService.Connect Installing routes", EventLogEntryType.Information);
                        // InstallRoutes reports errors only by throwing, so its exception is
                        // turned into the same error value that the other stages return.
                        InstallRoutes(config);
                    }
                    catch (Exception e)
                    {
                        error = e;
                        eventLog.WriteEntry($"Failed to install routes for added configs: {error.Message}", EventLogEntryType.Error);
                    }
                }

                if (error == null)
                {
                    eventLog.WriteEntry("SecureEdgeService.Connect Updating installed state", EventLogEntryType.Information);
                    resultMessage.MessageType = ResponseMessageType.Connected;
                    return resultMessage;
                }
                else
                {
                    // rollback WireGuard and CoreDNS changes on failure
                    if (configInstalled)
                    {
                        await wireGuardService.Remove(config.OrgCode);
                    }
                    // With false, UpdateCoreDNS removes the plug-in only if it is still installed.
                    await UpdateCoreDNS(false, config);
                    return resultMessage;
                }
            }
            else
            {
                // if there is a problem with updating CoreDNS, then everything fails
                eventLog.WriteEntry($"Failed to add CoreDNS Plug-in after installing configs: {error.Message}", EventLogEntryType.Error);
                return resultMessage;
            }
        }

        /// <summary>
        /// Order is the reverse of Connect: tunnel first, then CoreDNS. The private key is needed
        /// only to reinstall the tunnel if a later step fails.
        /// </summary>
        public async Task<ServiceResponseMessage> Disconnect(WireGuardConfig config, string wireGuardPrivateKey)
        {
            ServiceResponseMessage resultMessage = new ServiceResponseMessage()
            {
                MessageType = ResponseMessageType.Disconnected
            };

            bool configUninstalled = false;

            eventLog.WriteEntry($"SecureEdgeService.Disconnect Removing config {config.OrgCode}", EventLogEntryType.Information);
            // If this removal fails, the CoreDNS step is skipped and the rollback branch below
            // runs.
            Exception error = await wireGuardService.Remove(config.OrgCode);

            if (error == null)
            {
                configUninstalled = true;
            }
            else
            {
                eventLog.WriteEntry($"Failed to uninstall config {config.OrgCode}", EventLogEntryType.Error);
            }

            if (error == null)
            {
                eventLog.WriteEntry("SecureEdgeService.Disconnect Updating CoreDNS", EventLogEntryType.Information);
                error = await UpdateCoreDNS(false, config);
            }

            if (error == null)
            {
                // A full successful removal returns Connected. The Update request in the pipe
                // server reads this value as the signal to reconnect.
                resultMessage.MessageType = ResponseMessageType.Connected;
            }
            else
            {
                // Reinstalls the tunnel only if this call actually removed it, then re-adds the
                // CoreDNS plug-in. The results of both calls are ignored.
                if (configUninstalled)
                {
                    await wireGuardService.Add(config, wireGuardPrivateKey);
                }
                await UpdateCoreDNS(true, config);
                resultMessage.MessageType = ResponseMessageType.Disconnected;
            }

            return resultMessage;
        }

        public async Task<ServiceResponseMessage> StartWireGuardTunnelPipe(WireGuardConfig config)
        {
            ServiceResponseMessage resultMessage = new ServiceResponseMessage()
            {
                MessageType = ResponseMessageType.Disconnected
            };

            eventLog.WriteEntry("SecureEdgeService.StartOrVerifyWireGuardTunnelPipe setting up pipe");

            // Any earlier pipe and reader are disposed here first, so each call opens a fresh
            // connection to the tunnel.
            WireGuardNamedPipeCleanup();

            if (tunnelServiceNamedPipeStreamReader == null)
            {
                try
                {
                    // Pipe exposed by the WireGuard tunnel service for this config. Its name ends
                    // with the org code, which is also used as the tunnel's name.
                    var pipeName = $@"ProtectedPrefix\Administrators\WireGuard\{config.OrgCode}";

                    tunnelServiceNamedPipeClientStream = new NamedPipeClientStream(pipeName);
                    // Waits at most 2000 ms for the tunnel's pipe. A timeout or any other failure
                    // is caught below and returns Disconnected, leaving the reader null.
                    await tunnelServiceNamedPipeClientStream.ConnectAsync(2000); // 2000ms timeout
                    tunnelServiceNamedPipeStreamReader = new StreamReader(tunnelServiceNamedPipeClientStream);
                    resultMessage.MessageType = ResponseMessageType.Connected;
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry(string.Format("Encountered an exception while trying to listen to WireGuard tunnel {0}", e), EventLogEntryType.Error);
                    resultMessage.MessageType = ResponseMessageType.Disconnected;
                }
            }
            else
            {
                resultMessage.MessageType = ResponseMessageType.Connected;
            }
            return resultMessage;
        }

        /// <summary>
        /// Sends a get request over the tunnel pipe and collects the byte counters from the
        /// key=value reply. It uses the pipe and reader fields directly, so
        /// StartWireGuardTunnelPipe must have succeeded first.
        /// </summary>
        public async Task<ServiceResponseMessage> LocalHistoryCheck()
        {
            const string transferBytesToken = "tx_bytes";
            const string receivedBytesToken = "rx_bytes";

            ServiceResponseMessage resultMessage = new ServiceResponseMessage()
            {
                MessageType = ResponseMessageType.Disconnected
            };

            // WireGuard's configuration protocol: a get=1 line followed by a blank line asks the
            // tunnel to dump its state as key=value lines, ending with an empty line.
            byte[] statsRequest = System.Text.Encoding.UTF8.GetBytes("get=1\n\n");
            tunnelServiceNamedPipeClientStream.Write(statsRequest, 0, statsRequest.Length);

            long? transferredBytes = null, receivedBytes = null;
            string line = (await tunnelServiceNamedPipeStreamReader.ReadLineAsync())?.Trim();
            // Reading stops at the first empty line, which ends the reply, or at the end of the
            // stream, where ReadLineAsync returns null.
            while (line != null && line.Length > 0)
            {
                // Lines without an equals sign and keys other than the two counters are skipped.
                // If several peers report counters, the last value read for each key wins.
                var parts = line.Split('=');
                if (parts.Length >= 2 && parts[0] == transferBytesToken)
                    transferredBytes = long.Parse(parts[1]);
                else if (parts.Length >= 2 && parts[0] == receivedBytesToken)
                    receivedBytes = long.Parse(parts[1]);

                line = (await tunnelServiceNamedPipeStreamReader.ReadLineAsync())?.Trim();
            }

            // Both counters must have been seen. For example, tx_bytes=100 and rx_bytes=250 give
            // the payload "tx_bytes=100;rx_bytes=250" with Connected.
            if (transferredBytes != null && receivedBytes != null)
            {
                resultMessage.MessageType = ResponseMessageType.Connected;
                resultMessage.Payload = $"{transferBytesToken}={transferredBytes};{receivedBytesToken}={receivedBytes}";
            }
            else
            {
                resultMessage.MessageType = ResponseMessageType.Disconnected;
            }

            return resultMessage;
        }


        /// <summary>
        /// Removes every installed tunnel service and then the CoreDNS plug-in. Used at service
        /// start and stop.
        /// </summary>
        public async Task<bool> RemoveDependentServices()
        {
            bool result = true;
            var configOrgCodes = await wireGuardService.GetInstalledServiceConfigOrgCodes();

            // A failed removal is logged, and the loop moves on to the remaining configs. An empty
            // list leaves the result true.
            foreach (string configOrgCode in configOrgCodes)
            {
                Exception removeError = await wireGuardService.Remove(configOrgCode);
                if (removeError != null)
                {
                    eventLog.WriteEntry("Encountered exception removing WireGuard config service: " + removeError.Message, EventLogEntryType.Error);
                    result = false;
                }
                else
                {
                    eventLog.WriteEntry($"Removed WireGuard service for config {configOrgCode}", EventLogEntryType.Information);
                }
            }

            // remove CoreDNS no matter what
            await coreDnsService.RemoveCoreDnsPlugIn();
            // Reflects only the WireGuard removals. The outcome of the CoreDNS removal is not
            // checked.
            return result;
        }

        /// <summary>
        /// Disposes the reader before the pipe and nulls both fields, so StartWireGuardTunnelPipe
        /// sees a clean state.
        /// </summary>
        private void WireGuardNamedPipeCleanup()
        {
            if (tunnelServiceNamedPipeStreamReader != null)
            {
                tunnelServiceNamedPipeStreamReader.Dispose();
                tunnelServiceNamedPipeStreamReader = null;
            }
            if (tunnelServiceNamedPipeClientStream != null)
            {
                tunnelServiceNamedPipeClientStream.Dispose();
                tunnelServiceNamedPipeClientStream = null;
            }
        }

        /**
         * Incorporates all of the added configs into CoreDNS and updates it.
         */
        private async Task<Exception> UpdateCoreDNS(bool isConnecting, WireGuardConfig config)
        {
            eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS Gathering config information", EventLogEntryType.Information);

            Exception result = null;
            // Checked up front because removal is attempted only when the plug-in is present. When
            // connecting, the plug-in is added whether or not it is already installed.
            bool isCoreDnsPluginInstalled = await coreDnsService.IsCoreDnsPlugInInstalled();

            if (isConnecting)
            {
                eventLog.WriteEntry($"SecureEdgeService.UpdateCoreDNS Adding CoreDNS service", EventLogEntryType.Information);
                result = await coreDnsService.AddCoreDnsPlugIn(config);
                if (result == null)
                {
                    eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS Flushing DNS cache", EventLogEntryType.Information);
                    // The DNS cache is flushed only after the plug-in change succeeds. The first
                    // error, from either step, is what gets returned.
                    result = await coreDnsService.FlushDnsCache();
                }
            }
            else if (isCoreDnsPluginInstalled)
            {
                eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS Removing CoreDNS service", EventLogEntryType.Information);
                result = await coreDnsService.RemoveCoreDnsPlugIn();
                if (result == null)
                {
                    eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS Flushing DNS cache", EventLogEntryType.Information);
                    result = await coreDnsService.FlushDnsCache();
                }
            }
            else
            {
                eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS No update needed", EventLogEntryType.Information);
            }

            eventLog.WriteEntry("SecureEdgeService.UpdateCoreDNS End", EventLogEntryType.Information);

            // Null means success. Callers branch on this value instead of catching exceptions.
            return result;
        }

        /// <summary>
        /// Finds the tunnel interface for the config and adds one route per allowed IP of each peer
        /// through that interface. Every failure is thrown, so callers must catch. A null config
        /// adds nothing.
        /// </summary>
        private void InstallRoutes(WireGuardConfig config)
        {
            if (config != null)
            {
                // First, we need to determine the LUID of our VPN interface
                Win32Error dwRes_GetIfTable2;
                MIB_IF_TABLE2 pTable;
                dwRes_GetIfTable2 = GetIfTable2(out pTable);
                // ThrowIfFailed turns a nonzero Win32 result into an exception, so the table is
                // used only after a successful call.
                dwRes_GetIfTable2.ThrowIfFailed();

                eventLog.WriteEntry($"SecureEdgeService.InstallRoutes Determining LUID for config interface...", EventLogEntryType.Information);
                var interfaceLUID = new NET_LUID();
                bool foundInterface = false;
                foreach (var row in pTable)
                {
                    eventLog.WriteEntry($"SecureEdgeService.InstallRoutes Considering interface {row.Description} / {row.Alias}", EventLogEntryType.Information);
                    // use the config org code for the name, since that's the same one that's used by the .conf file on install
                    if (row.Alias == config.OrgCode)
                    {
                        interfaceLUID = row.InterfaceLuid;
                        foundInterface = true;
                        break;
                    }
                }
                if (!foundInterface)
                {
                    throw new NullReferenceException("Unable to find VPN interface LUID");
                }
                eventLog.WriteEntry($"SecureEdgeService.InstallRoutes Found interface LUID {interfaceLUID}", EventLogEntryType.Information);

                // rough calculation of local gateway for the network
                IPAddress gatewayIpAddress = IPAddress.Parse(config.Interface.Addresses.First().Ip);
                var gatewayIp4Bytes = gatewayIpAddress.GetAddressBytes();
                SOCKADDR_IN v4Gateway = new SOCKADDR_IN
                {
                    sin_family = ADDRESS_FAMILY.AF_INET,
                    sin_addr = new IN_ADDR(gatewayIp4Bytes)
                };

                var gatewayInetSocket = new SOCKADDR_INET()
                {
                    Ipv4 = v4Gateway,
                    si_family = ADDRESS_FAMILY.AF_INET
                };

                eventLog.WriteEntry($"SecureEdgeService.InstallRoutes Adding routes for {config.OrgCode} ({config.Name}) with gateway {gatewayIpAddress}", EventLogEntryType.Information);
                
                // Add any additional specified routes
                foreach (var peer in config.Peers)
                {
                    foreach (var allowedIp in peer.AllowedIps)
                    {
                        var peerIpBytes = IPAddress.Parse(allowedIp.Ip).GetAddressBytes();
                        SOCKADDR_INET allowedIpSocketAddress;
                        // IPv4 destinations reuse the gateway socket. Only the IPv6 branch
                        // replaces it.
                        var nextHop = gatewayInetSocket;
                        if (peerIpBytes.Length == 16)
                        {
                            // An IPv6 range has no IPv4 gateway: it goes on-link through the VPN interface, with the unspecified address as next hop
                            allowedIpSocketAddress = new SOCKADDR_INET() { Ipv6 = new SOCKADDR_IN6(peerIpBytes, 0) };
                            nextHop = new SOCKADDR_INET() { si_family = ADDRESS_FAMILY.AF_INET6 };
                        }
                        else
                        {
                            SOCKADDR_IN allowedIpSocket = new SOCKADDR_IN
                            {
                                sin_family = ADDRESS_FAMILY.AF_INET,
                                sin_addr = new IN_ADDR(peerIpBytes)
                            };

                            allowedIpSocketAddress = new SOCKADDR_INET()
                            {
                                Ipv4 = allowedIpSocket,
                                si_family = ADDRESS_FAMILY.AF_INET
                            };
                        }

                        IP_ADDRESS_PREFIX ipAddressPrefix = new IP_ADDRESS_PREFIX(allowedIpSocketAddress, (byte)allowedIp.Mask);
                        MIB_IPFORWARD_ROW2 forwardRow = new MIB_IPFORWARD_ROW2(ipAddressPrefix, nextHop, interfaceLUID)
                        {
                            Metric = 1
                        };

                        eventLog.WriteEntry($"SecureEdgeService.InstallRoutes Adding route for allowed IP destination {allowedIp.Ip}/{allowedIp.Mask}", EventLogEntryType.Information);

                        var result = CreateIpForwardEntry2(ref forwardRow);
                        // A failed route add throws at once, and routes added earlier in the loops
                        // stay in place.
                        result.ThrowIfFailed();
                    }
                }
            }
        }
    }
}
