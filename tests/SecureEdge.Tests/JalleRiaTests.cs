using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SecureEdge.Service;
using SecureEdge.ViewModel;
using Xunit;

namespace SecureEdge.Tests
{
    /// <summary>The tray app's own classes against the JalleRia service running under mono-service.</summary>
    public class JalleRiaTests
    {
        private static async Task<SettingsService> ConfiguredAndInstalled()
        {
            var settings = TestEnvironment.NewSettings();
            var service = new SecureEdgeService(settings);
            await new AssociateViewModel(service) { OrganizationCode = ConcentratorStandIn.OrganizationCode }.Associate();
            await service.PerformPair("access-token");
            await service.PerformConcentratorCheckIn();
            Assert.Equal(ISettingsService.ConfigurationState.Configured, settings.State);
            // As the app finds it after a restart while the tunnel was installed
            var config = settings.Config;
            // The changed config is assigned back to settings.Config so that the installed flag is
            // stored.
            config.IsInstalled = true;
            settings.Config = config;
            return settings;
        }

        [Fact]
        public async Task ServiceCheckInAndConnectAreAnsweredAndReadAsTheServiceMeantThem()
        {
            using var jalleRia = new JalleRiaService();
            using var standIn = new ConcentratorStandIn(approve: true);
            var service = new SecureEdgeService(await ConfiguredAndInstalled());
            // No connect has run, yet the installed flag alone makes the service report Connected.
            Assert.Equal(ISecureEdgeService.ConnectionState.Connected, service.GetConnectionState());

            // JalleRia can't remove the tunnel service here: it rolls back and answers Disconnected
            Assert.Same(ISecureEdgeService.Result.UnknownFailure, await service.Disconnect(false));
            Assert.Equal(ISecureEdgeService.ConnectionState.Connected, service.GetConnectionState());
            Assert.Contains("Service sent Disconnected status message when attempting to disconnect", TestEnvironment.TrayLog());

            ISecureEdgeService.ConnectionStateChangedArgs changed = null;
            // The ??= operator keeps only the first ConnectionStateChanged event that arrives.
            service.ConnectionStateChanged += (sender, args) => changed ??= args;
            await service.PerformServiceCheckIn();

            // The service check-in picks up the Disconnected status and raises exactly this
            // change.
            Assert.Equal(ISecureEdgeService.ConnectionState.Disconnected, changed.State);
            Assert.Equal(ISecureEdgeService.ConnectionState.Disconnected, service.GetConnectionState());

            // WaitAsync throws a TimeoutException after 60 seconds, so a connect that never
            // answers fails the test instead of hanging it.
            var result = await service.Connect(false).WaitAsync(TimeSpan.FromSeconds(60));

            Assert.Same(ISecureEdgeService.Result.UnknownFailure, result);
            Assert.Equal(ISecureEdgeService.ConnectionState.Disconnected, service.GetConnectionState());
            Assert.Contains("Service sent Disconnected status message when attempting to connect", TestEnvironment.TrayLog());
            // The connect request reached JalleRia, which logged it and then failed on the CoreDNS
            // plug-in, matching the Disconnected answer that the tray logged.
            Assert.Contains("Connect message received", jalleRia.EventLog());
            Assert.Contains("Failed to add CoreDNS Plug-in", jalleRia.EventLog());
        }

        [Fact]
        public async Task WithNoServiceOnThePipeConnectAndDisconnectFailAndLeaveTheStateAsItWas()
        {
            using var standIn = new ConcentratorStandIn(approve: true);
            var settings = await ConfiguredAndInstalled();
            var service = new SecureEdgeService(settings);

            // With no JalleRia host on the pipe, disconnect fails, and neither it nor a service
            // check-in moves the state off Connected.
            Assert.Same(ISecureEdgeService.Result.UnknownFailure, await service.Disconnect(false));
            Assert.Equal(ISecureEdgeService.ConnectionState.Connected, service.GetConnectionState());
            await service.PerformServiceCheckIn();
            Assert.Equal(ISecureEdgeService.ConnectionState.Connected, service.GetConnectionState());

            var config = settings.Config;
            config.IsInstalled = false;
            settings.Config = config;
            // After the installed flag is cleared, a new service's connect fails with an
            // exception, which the tray logs as unknown, and the state ends Disconnected.
            service = new SecureEdgeService(settings);
            Assert.Same(ISecureEdgeService.Result.UnknownFailure, await service.Connect(false));
            Assert.Equal(ISecureEdgeService.ConnectionState.Disconnected, service.GetConnectionState());
            Assert.Contains("Unknown exception on connect", TestEnvironment.TrayLog());
        }

        /// <summary>
        /// The tunnel's statistics pipe and the CoreDNS resolver on 127.0.0.1:53 are native hosts
        /// that can't run here: these doubles answer as they do.
        /// </summary>
        private sealed class TunnelAndDnsDoubles : IDisposable
        {
            /// <summary>
            /// These counters are written into each statistics reply, and the test sets them before
            /// and between checks.
            /// </summary>
            public long TransferredBytes, ReceivedBytes;
            /// <summary>
            /// The DNS task on another thread reads this flag while the test sets it.
            /// </summary>
            public volatile bool DnsFails;
            private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
            /// <summary>
            /// Binds UDP port 53 on loopback as the doubles are built; the constructor throws a
            /// SocketException if the port is already taken.
            /// </summary>
            private readonly UdpClient dns = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));

            public TunnelAndDnsDoubles(string orgCode)
            {
                // Opens one server instance in byte mode, named after the organization code so
                // that it matches the tunnel the config names.
                var tunnel = new NamedPipeServerStream($@"ProtectedPrefix\Administrators\WireGuard\{orgCode}", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                Task.Run(async () =>
                {
                    await tunnel.WaitForConnectionAsync(cancellation.Token);
                    var reader = new StreamReader(tunnel);
                    var writer = new StreamWriter(tunnel) { NewLine = "\n", AutoFlush = true };
                    while (!cancellation.IsCancellationRequested)
                    {
                        // Each empty line ends a request and gets one reply of key=value lines
                        // closed by an empty line. With 100 and 200 the reply is tx_bytes=100,
                        // rx_bytes=200, errno=0 and then the blank line. Other lines are read and
                        // ignored.
                        if (await reader.ReadLineAsync() == "")
                            await writer.WriteAsync($"tx_bytes={TransferredBytes}\nrx_bytes={ReceivedBytes}\nerrno=0\n\n");
                    }
                });
                Task.Run(async () =>
                {
                    while (!cancellation.IsCancellationRequested)
                    {
                        var query = await dns.ReceiveAsync(cancellation.Token);
                        var answer = new MemoryStream();
                        // The reply starts with the query's two ID bytes so that the resolver's
                        // client can match it to its query.
                        answer.Write(query.Buffer, 0, 2);
                        // The two header variants differ in their flags and in one count. Together
                        // with the four zero bytes written next they make up the twelve-byte
                        // header.
                        answer.Write(DnsFails ? new byte[] { 0x81, 0x82, 0, 1, 0, 0 } : new byte[] { 0x81, 0x80, 0, 1, 0, 1 });
                        answer.Write(new byte[] { 0, 0, 0, 0 });
                        // Everything in the query after its twelve-byte header is copied back
                        // unchanged.
                        answer.Write(query.Buffer, 12, query.Buffer.Length - 12);
                        // Only a successful answer gets a resource record appended.
                        if (!DnsFails)
                            answer.Write(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1 });
                        await dns.SendAsync(answer.ToArray(), query.RemoteEndPoint);
                    }
                });
            }

            public void Dispose()
            {
                // The token ends a pending WaitForConnectionAsync or ReceiveAsync, and both loops
                // stop at their next check. The socket is then closed.
                cancellation.Cancel();
                dns.Dispose();
            }
        }

        [Fact]
        public async Task TheHealthCheckReadsTheTunnelStatisticsThroughTheServiceAndOrdersItsStates()
        {
            using var jalleRia = new JalleRiaService();
            using var standIn = new ConcentratorStandIn(approve: true);
            var settings = await ConfiguredAndInstalled();
            // The starting counters are 100 bytes sent and 200 received.
            using var doubles = new TunnelAndDnsDoubles(settings.Config.OrgCode) { TransferredBytes = 100, ReceivedBytes = 200 };
            var healthCheck = new HealthCheckService(settings, new SecureEdgeService(settings), new Service.Timer());
            var states = new System.Collections.Generic.List<HealthCheckState>();
            healthCheck.HealthCheckPerformed += (sender, args) => states.Add(args.State);
            // Checks start only after JalleRia has logged its request for the tunnel status pipe,
            // so the statistics can be read through it.
            TestEnvironment.WaitFor(() => jalleRia.EventLog().Contains("tap into the wire guard status pipe"), "the tunnel pipe request");

            // Runs exactly one check. It notes how many states have been seen, calls
            // PerformHealthCheck directly, then waits on a pool thread until HealthCheckPerformed
            // has added one more.
            async Task Check()
            {
                int count = states.Count;
                healthCheck.PerformHealthCheck(null, EventArgs.Empty);
                await Task.Run(() => TestEnvironment.WaitFor(() => states.Count > count, "a health check"));
            }

            await Check();      // the first check asks the DNS resolver
            await Check();      // then the tunnel's statistics, while received bytes move
            // Sent bytes grow by threshold + 1 while received bytes stay at 200. With a threshold
            // of 1000, for example, the double reports 1101 sent against the earlier 100.
            doubles.TransferredBytes = 100 + settings.LocalHealthCheckTransferredBytesThreshold + 1;
            doubles.DnsFails = true;
            await Check();      // sent bytes without received ones fail locally, and then remotely
            // Assert.Equal compares the sequences item by item, so the order of the states is
            // checked as well.
            Assert.Equal(new[] { HealthCheckState.Healthy, HealthCheckState.Healthy, HealthCheckState.RemoteHealthCheckFailure }, states);
            // The failing DNS check records when the remote failures began.
            Assert.NotNull(healthCheck.RemoteDnsFailureStartTime);
            Assert.Contains("Local health check failed", TestEnvironment.TrayLog());

            // Once DNS answers again, the next check reports Healthy and clears that start time.
            doubles.DnsFails = false;
            await Check();
            Assert.Equal(HealthCheckState.Healthy, states[^1]);
            Assert.Null(healthCheck.RemoteDnsFailureStartTime);
        }
    }
}
