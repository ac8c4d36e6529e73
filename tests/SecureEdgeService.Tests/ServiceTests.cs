/*
 * Tests the service's parts under Mono: the named-pipe server that answers the tray app, the
 * WireGuard and CoreDNS services, and the two service programs run as executables. The event log
 * and the pipe server are created lazily, once per test run. Send is the client side of the pipe:
 * it writes one BinaryFormatter-serialised request and reads one line back. Steps that need
 * Windows fail here, and the tests check that each part reports the failure or throws and then
 * carries on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using SecureEdgeCoreDns.Service;
using SecureEdgeService.Service;
using SecureEdgeShared.Model;
using SecureEdgeShared.Service;
using SecureEdgeWireGuard.Service;
using Xunit;

namespace SecureEdgeService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Same value as JalleRiaService.PipeName; the client reaches the server only through this
        /// name.
        /// </summary>
        private const string PipeName = "82A9C428-7674-45D7-9B05-CD5E05B0485A";
        private static readonly Lazy<EventLog> eventLog = new Lazy<EventLog>(() =>
        {
            // Set inside the Lazy so the variable is in place before the first EventLog is
            // created, whichever test touches it first.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "secure-edge-test-eventlog"));
            return new EventLog("Application") { Source = "JalleRia" };
        });
        // One pipe server for the test run, joined as JalleRia.OnStart joins it
        private static readonly Lazy<INamedPipeCommunicationService> pipeServer = new Lazy<INamedPipeCommunicationService>(() =>
            new NamedPipeCommunicationService(eventLog.Value, new CentralControllerService(eventLog.Value)));

        public static WireGuardConfig Config(string orgCode) => new WireGuardConfig
        {
            Name = "Test VPN",
            OrgCode = orgCode,
            Interface = new WireGuardInterface
            {
                Addresses = new List<AddressAndSubnetMask> { new AddressAndSubnetMask { Ip = "100.64.1.2", Mask = 32 } },
                DnsServers = new List<string> { "100.64.0.1" },
                DnsSearchDomain = "corp.internal",
                Mtu = 1420
            },
            Peers = new List<WireGuardPeer>
            {
                new WireGuardPeer
                {
                    AllowedIps = new List<AddressAndSubnetMask> { new AddressAndSubnetMask { Ip = "100.64.0.0", Mask = 10 } },
                    Endpoint = new Endpoint { Ip = "127.0.0.1", Port = 51820 },
                    PersistentKeepalive = 25,
                    PublicKey = "cGVlcg=="
                }
            }
        };

        private static async Task<string> Send(RequestMessageOperation operation)
        {
            // Reading Value creates the server before the client connects; the local itself is not
            // used.
            var unused = pipeServer.Value;
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                // Waits up to 5000 ms for the server and throws if it has not appeared by then.
                await client.ConnectAsync(5000);
                // Every request carries the PIPE config and the same private key, whatever the
                // operation.
                new BinaryFormatter().Serialize(client, new ClientRequestMessage { MessageType = operation, Config = Config("PIPE"), WireGuardPrivateKey = "a2V5" });
                // Flushing before the read makes sure the whole request has gone out before the
                // reply is awaited.
                client.Flush();
                return await new StreamReader(client).ReadLineAsync();
            }
        }

        [Fact]
        public async Task PipeServerAnswersIsConnectedAsTheTrayAppAsks()
        {
            Assert.Equal("Disconnected", await Send(RequestMessageOperation.IsConnected));
        }

        [Fact]
        public async Task ConnectWhoseWindowsStepsFailIsAnsweredDisconnectedAndTheServerServesOn()
        {
            Assert.Equal("Disconnected", await Send(RequestMessageOperation.Connect));
            // The IsConnected request after the failed Connect shows the server still accepts new
            // clients.
            Assert.Equal("Disconnected", await Send(RequestMessageOperation.IsConnected));
        }

        [Fact]
        public async Task WireGuardServiceWritesTheTunnelConfigBesideItsAssembly()
        {
            var service = new WireGuardService(eventLog.Value, new ServiceManagerService(eventLog.Value));
            var config = Config("WGTEST");
            // The tunnel file is named after the OrgCode and sits in the WireGuardService
            // assembly's folder. Deleting it first means any file found later was written by this
            // Add.
            var configFile = Path.Combine(Path.GetDirectoryName(typeof(WireGuardService).Assembly.Location), "WGTEST.conf");
            File.Delete(configFile);

            // Off Windows the file's access control can't be set, so adding fails after the write
            await Assert.ThrowsAnyAsync<Exception>(() => service.Add(config, "cHJpdmF0ZQ=="));

            // The file holds exactly the wg-quick text for the same config and key.
            Assert.Equal(config.ToWgQuickConfig("cHJpdmF0ZQ=="), File.ReadAllText(configFile));
            File.Delete(configFile);
        }

        [Fact]
        public async Task CoreDnsServiceReturnsTheErrorAndLeavesNoConfigWhereTheBestInterfaceCantBeFound()
        {
            var service = new CoreDnsService(eventLog.Value, new ServiceManagerService(eventLog.Value));
            var configFile = Path.Combine(Path.GetDirectoryName(typeof(CoreDnsService).Assembly.Location), "coredns.conf");

            // The failure comes back as a non-null error value instead of an exception.
            var error = await service.AddCoreDnsPlugIn(Config("DNSTEST"));

            Assert.NotNull(error);
            Assert.False(File.Exists(configFile));
            Assert.False(service.IsCoreDnsPluginRunning());
        }

        [Theory]
        [InlineData(typeof(WireGuardService), "SecureEdgeWireGuard", "tunnel")]
        [InlineData(typeof(CoreDnsService), "SecureEdgeCoreDns", "coredns")]
        public void EachServiceProgramHandsItsConfigFileToItsNativeHost(Type service, string folder, string host)
        {
            var unused = eventLog.Value; // sets MONO_EVENTLOG_TYPE, which the program inherits
            var configFile = Path.Combine(Path.GetTempPath(), host + "-test.conf");
            File.WriteAllText(configFile, "[Interface]\nMTU = 1420\n");
            // tests/SecureEdgeService.Tests/bin/<configuration>/net48 holds the tests; the programs stay in their own folders
            var testFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Five .. steps climb from net48 through <configuration>, bin, SecureEdgeService.Tests
            // and tests to the repository root. The program is then found at
            // <folder>/bin/<configuration>/net48/<assembly name>.exe, with the configuration name
            // taken from the test folder's parent.
            var program = Path.Combine(testFolder, "..", "..", "..", "..", "..", folder, "bin",
                Path.GetFileName(Path.GetDirectoryName(testFolder)), "net48", service.Assembly.GetName().Name + ".exe");
            // Quoting both paths keeps spaces in them from splitting the arguments.
            var startInfo = new ProcessStartInfo("mono", $"\"{program}\" \"{configFile}\"") { UseShellExecute = false, RedirectStandardOutput = true };

            using (var process = Process.Start(startInfo))
            {
                // Standard output is read to the end before WaitForExit, so the child can't block
                // on a full pipe while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // The output must show both the config path and the MTU line of the file written
                // above.
                Assert.Contains($"{host} stand-in: running with config file {configFile}", output);
                Assert.Contains($"{host} stand-in: MTU = 1420", output);
            }
        }
    }
}
