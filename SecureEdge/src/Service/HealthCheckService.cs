/*
 * Watches a connected tunnel by combining a cheap local check, which compares the byte counters
 * reported by secureEdgeService, with a DNS query sent to a resolver on the loopback address. Each
 * timer tick runs PerformHealthCheck. It stops the timer for the length of the check and then
 * restarts it at the plain local interval. Connection state changes start or stop monitoring.
 * Starting resets the counter baseline, builds a fresh lookup client and delays the first tick by
 * an extra initial delay. After each check, HealthCheckPerformed publishes the resulting state and
 * the time the current run of remote failures began.
 */
using DnsClient;
using Serilog;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace SecureEdge.Service
{
    class HealthCheckService : IHealthCheckService
    {
        /// <summary>
        /// Set when the first remote failure of a run is seen and kept through later failures. It
        /// is cleared by a successful DNS query, by Cleanup and on every start, so it always marks
        /// the start of the current unbroken failure run.
        /// </summary>
        public DateTime? RemoteDnsFailureStartTime;
        /// <summary>
        /// True from the start of a tick to its end. While it is set, StopHealthCheck changes
        /// nothing, so a disconnect during an await is handled by the connection recheck at the end
        /// of PerformHealthCheck.
        /// </summary>
        private bool performingHealthCheck;
        /// <summary>
        /// Baseline for the local check: the last rx counter value, the tx counter at the moment rx
        /// last changed, and when that change was seen.
        /// </summary>
        private long lastReceivedBytes;
        private long transferredBytesForLastReceivedBytesChange;
        private DateTime lastReceivedBytesChangeTime;
        private ILookupClient dnsLookupClient;
        /// <summary>
        /// Null means no DNS check has run since the last start, which forces the next tick to run
        /// one.
        /// </summary>
        private DateTime? lastDnsHealthCheckTime;

        private readonly ISettingsService settingsService;
        private readonly ISecureEdgeService secureEdgeService;
        private readonly ITimer timer;

        public event EventHandler<HealthCheckPerformedArgs> HealthCheckPerformed;

        public HealthCheckState State { get; private set; }

        /// <summary>
        /// Subscribes before the start attempt so a connection already up at construction is
        /// monitored, and later state changes are still caught.
        /// </summary>
        public HealthCheckService(ISettingsService settingsService, ISecureEdgeService secureEdgeService, ITimer timer)
        {
            State = HealthCheckState.Inactive;
            this.settingsService = settingsService;
            this.secureEdgeService = secureEdgeService;
            this.timer = timer;
            secureEdgeService.ConnectionStateChanged += OnConnectionStateChanged;
            this.timer.Tick += PerformHealthCheck;

            StartHealthCheckTimerIfNeeded();
        }

        /// <summary>
        /// Any state other than Connected stops monitoring.
        /// </summary>
        private void OnConnectionStateChanged(object sender, ISecureEdgeService.ConnectionStateChangedArgs e)
        {
            if (e.State == ISecureEdgeService.ConnectionState.Connected)
            {
                StartHealthCheckTimerIfNeeded();
            }
            else
            {
                StopHealthCheck();
            }
        }

        /// <summary>
        /// Starts only from Inactive and only while connected, so repeated Connected events do not
        /// reset a running monitor. Cleanup and the counter reset happen first, so nothing from an
        /// earlier session leaks into the first check.
        /// </summary>
        private async void StartHealthCheckTimerIfNeeded()
        {
            if (State != HealthCheckState.Inactive)
            {
                Log.Debug("Health check timer already enabled");
            }
            else
            {
                if (secureEdgeService.GetConnectionState() != ISecureEdgeService.ConnectionState.Connected)
                {
                    Log.Debug("Not starting health check timer, connection state is not connected");
                }
                else
                {
                    State = HealthCheckState.Unchecked;
                    RemoteDnsFailureStartTime = null;

                    Cleanup();

                    secureEdgeService.StartWireGuardTunnelPipe();

                    // With lastReceivedBytes at 0, the first local check sees any nonzero rx
                    // counter as a change and reports Healthy, setting the real baseline.
                    lastReceivedBytes = 0;
                    transferredBytesForLastReceivedBytesChange = 0;
                    lastReceivedBytesChangeTime = DateTime.Now;

                    // Caching is off so every check reaches the resolver. Each query attempt times
                    // out after one second.
                    var dnsLookupClientOptions = new LookupClientOptions(new NameServer(IPAddress.Parse("127.0.0.1")))
                    {
                        UseCache = false,
                        Timeout = new TimeSpan(0, 0, 1)
                    };

                    dnsLookupClient = new LookupClient(dnsLookupClientOptions);
                    lastDnsHealthCheckTime = null;

                    Log.Debug("Starting health check timer");

                    // The first tick waits for the local interval plus the initial delay, e.g. 10
                    // + 30 = 40 seconds.
                    StartTimer(true);
                }
            }
        }

        private void StartTimer(bool includeInitialDelay = true)
        {
            if (includeInitialDelay)
            {
                timer.Interval = TimeSpan.FromSeconds(settingsService.LocalHealthCheckInterval + settingsService.InitialHealthCheckDelay);
            }
            else
            {
                timer.Interval = TimeSpan.FromSeconds(settingsService.LocalHealthCheckInterval);
            }

            timer.Start();
        }

        private void Cleanup()
        {
            if (dnsLookupClient != null)
            {
                dnsLookupClient = null;
            }

            RemoteDnsFailureStartTime = null;
        }

        /// <summary>
        /// Chooses which check to run. Only the local check runs while the state is below
        /// LocalHealthCheckFailure and a DNS check ran less than RemoteHealthCheckInterval seconds
        /// ago. Otherwise the DNS check runs. For example, with a 60 s remote interval and a 10 s
        /// local interval, roughly five local-only ticks follow each DNS check. A local failure
        /// escalates to a DNS check in the same tick. A failed state keeps sending every tick to
        /// DNS until a query succeeds and sets Healthy.
        /// </summary>
        public async void PerformHealthCheck(object sender, EventArgs args)
        {
            // Only perform health check if the connection status is connected
            if (secureEdgeService.GetConnectionState() != ISecureEdgeService.ConnectionState.Connected)
            {
                Log.Error("Health check triggered for invalid connection state, stopping health check");
                performingHealthCheck = false;
                StopHealthCheck();
                return;
            }

            performingHealthCheck = true;

            if (timer.IsEnabled)
            {
                // Disable timer to prevent future ticks from preempting this check, we will re-enable the timer if
                // necessary when the health check completes.
                timer.Stop();
            }

            try
            {
                if (State < HealthCheckState.LocalHealthCheckFailure
                    && lastDnsHealthCheckTime.HasValue && (DateTime.Now - lastDnsHealthCheckTime.Value).TotalSeconds < settingsService.RemoteHealthCheckInterval)
                {
                    await PerformLocalHealthCheck();

                    if (State >= HealthCheckState.LocalHealthCheckFailure)
                    {
                        await PerformDnsHealthCheck();
                    }
                }
                else
                {
                    await PerformDnsHealthCheck();
                }

                HealthCheckPerformed?.Invoke(this, new HealthCheckPerformedArgs(State, RemoteDnsFailureStartTime));

                // Cleared before the connection recheck so StopHealthCheck is able to act if the
                // connection dropped during the check.
                performingHealthCheck = false;

                if (secureEdgeService.GetConnectionState() == ISecureEdgeService.ConnectionState.Connected)
                {
                    // No initial delay on later ticks, only the local interval.
                    StartTimer(false);
                }
                else
                {
                    StopHealthCheck();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Health check encountered exception, stopping health check");
                performingHealthCheck = false;
                StopHealthCheck();
            }
        }

        /// <summary>
        /// Expects the first two ';'-separated segments to read "tx_bytes=N" and "rx_bytes=M" in
        /// that order. Extra segments are ignored. A wrong key, a missing segment or a missing
        /// value throws. A non-numeric value makes long.Parse throw.
        /// </summary>
        private async Task PerformLocalHealthCheck()
        {
            var result = await secureEdgeService.PerformLocalHealthCheck();

            long? transferredBytes = null;
            long? receivedBytes = null;

            var statisticsSplit = result.Split(";");
            if (statisticsSplit.Length >= 2)
            {
                var transferredBytesSplit = statisticsSplit[0].Split("=");
                var receivedBytesSplit = statisticsSplit[1].Split("=");

                if (transferredBytesSplit.Length >= 2 && transferredBytesSplit[0] == "tx_bytes")
                {
                    transferredBytes = long.Parse(transferredBytesSplit[1]);
                }

                if (receivedBytesSplit.Length >= 2 && receivedBytesSplit[0] == "rx_bytes")
                {
                    receivedBytes = long.Parse(receivedBytesSplit[1]);
                }
            }
            
            if (!transferredBytes.HasValue || !receivedBytes.HasValue)
            {
                throw new NullReferenceException("Local health check encountered null transferred or received bytes value");
            }

            // A changed rx counter means traffic came back, so the baseline moves to now. If rx is
            // unchanged, only the tx sent since the baseline matters. With baseline tx 1000,
            // current tx 6000 and a 4096 threshold, the delta of 5000 exceeds the threshold and
            // the check fails.
            if (lastReceivedBytes != receivedBytes)
            {
                State = HealthCheckState.Healthy;
                lastReceivedBytes = receivedBytes.Value;
                lastReceivedBytesChangeTime = DateTime.Now;
                transferredBytesForLastReceivedBytesChange = transferredBytes.Value;
            }
            else
            {
                var transferedBytesSinceLastReceivedChange = transferredBytes - transferredBytesForLastReceivedBytesChange;
                // Used only in the warning message.
                var secondsSinceLastReceivedChange = (DateTime.Now - lastReceivedBytesChangeTime).TotalSeconds;
                if (transferedBytesSinceLastReceivedChange > settingsService.LocalHealthCheckTransferredBytesThreshold)
                {
                    Log.Warning("Local health check failed, {Delta} transferred bytes since last received bytes {Seconds} seconds ago", transferedBytesSinceLastReceivedChange, secondsSinceLastReceivedChange);

                    // Raises the state only if it is lower, so a more severe state is not lowered.
                    if (State < HealthCheckState.LocalHealthCheckFailure)
                    {
                        State = HealthCheckState.LocalHealthCheckFailure;
                    }
                }
                else
                {
                    State = HealthCheckState.Healthy;
                }
            }
        }

        /// <summary>
        /// The query for an A record is cancelled after RemoteHealthCheckTimeout seconds, converted
        /// to milliseconds for the token. This limit applies on top of the client's one-second
        /// timeout per attempt. An error response and an exception are handled the same way.
        /// </summary>
        private async Task PerformDnsHealthCheck()
        {
            // Set now as the last time the DNS health check ran regardless of whether or not it succeeds
            lastDnsHealthCheckTime = DateTime.Now;

            try
            {
                using var cancellationTokenSource = new CancellationTokenSource(settingsService.RemoteHealthCheckTimeout * 1000);
                var result = await dnsLookupClient.QueryAsync("google.com", QueryType.A, QueryClass.IN, cancellationTokenSource.Token);

                if (result.HasError)
                {
                    Log.Error("Remote DNS health check encountered error {ErrorMessage}", result.ErrorMessage);
                    State = HealthCheckState.RemoteHealthCheckFailure;

                    if (!RemoteDnsFailureStartTime.HasValue)
                    {
                        RemoteDnsFailureStartTime = DateTime.Now;
                    }
                }
                else
                {
                    Log.Debug("Remote DNS health check successful");
                    State = HealthCheckState.Healthy;
                    RemoteDnsFailureStartTime = null;
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Remote DNS health check caught an exception while making query");
                State = HealthCheckState.RemoteHealthCheckFailure;

                if (!RemoteDnsFailureStartTime.HasValue)
                {
                    RemoteDnsFailureStartTime = DateTime.Now;
                }
            }
        }
        
        /// <summary>
        /// Does nothing while a check is in progress, because the check itself decides at its end
        /// whether to stop. Setting Inactive is what allows StartHealthCheckTimerIfNeeded to start
        /// again.
        /// </summary>
        private void StopHealthCheck()
        {
            if (!performingHealthCheck)
            {
                State = HealthCheckState.Inactive;
                Cleanup();

                if (timer.IsEnabled)
                {
                    Log.Debug("Stopping health check timer");
                    timer.Stop();
                }
            }
        }
    }
}
