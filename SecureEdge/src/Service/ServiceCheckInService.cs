/*
 * Runs a periodic service check-in on a timer that may run only while settings are at least
 * Configured and the connection is Connected or Disconnected. Settings and connection-state events
 * start or stop the timer through one shared gate. Each tick stops the timer, awaits the edge
 * service's check-in, then restarts the timer through the same gate. Check-ins therefore never
 * overlap, and each interval counts from the end of the previous check-in.
 */
using System;
using Serilog;

namespace SecureEdge.Service
{
    class ServiceCheckInService : IServiceCheckInService
    {
        private readonly ISettingsService settingsService;
        private readonly ISecureEdgeService secureEdgeService;
        private readonly ITimer timer;

        public ServiceCheckInService(ISettingsService settingsService, ISecureEdgeService secureEdgeService, ITimer timer)
        {
            this.settingsService = settingsService;
            this.secureEdgeService = secureEdgeService;
            this.timer = timer;
            // The interval setting is read in seconds, and only here, so this class never applies
            // a later change to it.
            this.timer.Interval = TimeSpan.FromSeconds(settingsService.ServiceCheckInInterval);
            settingsService.StateChanged += OnStateChanged;
            secureEdgeService.ConnectionStateChanged += OnConnectionStateChanged;

            this.timer.Tick += PerformServiceCheckIn;

            // Checked at construction because no change event fires for states that already
            // qualify.
            StartCheckInTimerIfNeeded();
        }

        private void OnStateChanged(object sender, StateChangedArgs e)
        {
            // Events that report the same state as before are ignored.
            if (e.NewState != e.InitialState)
            {
                // The comparison relies on enum order, so Configured and every state above it
                // count as ready.
                if (!timer.IsEnabled && e.NewState >= ISettingsService.ConfigurationState.Configured)
                {
                    StartCheckInTimerIfNeeded();
                }
                else if (timer.IsEnabled && e.NewState < ISettingsService.ConfigurationState.Configured)
                {
                    Log.Debug("Cancelling service check in timer for less than Configured state");
                    timer.Stop();
                }
            }
        }

        private void OnConnectionStateChanged(object sender, ISecureEdgeService.ConnectionStateChangedArgs e)
        {
            // Any other connection state means a connect or disconnect is in progress, so
            // check-ins pause until it settles.
            if (e.State == ISecureEdgeService.ConnectionState.Connected
                || e.State == ISecureEdgeService.ConnectionState.Disconnected)
            {
                StartCheckInTimerIfNeeded();
            }
            else
            {
                Log.Debug("Cancelling service check in timer for connecting/disconnecting state");
                timer.Stop();
            }
        }

        /// <summary>
        /// This repeats the readiness test in PerformServiceCheckIn. Calling it while the timer
        /// runs only logs.
        /// </summary>
        private void StartCheckInTimerIfNeeded()
        {
            if (!timer.IsEnabled)
            {
                ISettingsService.ConfigurationState state = settingsService.State;
                ISecureEdgeService.ConnectionState secureEdgeServiceState = secureEdgeService.GetConnectionState();
                if (state >= ISettingsService.ConfigurationState.Configured
                    && (secureEdgeServiceState == ISecureEdgeService.ConnectionState.Connected
                        || secureEdgeServiceState == ISecureEdgeService.ConnectionState.Disconnected))
                {
                    Log.Debug("Starting service check in timer");
                    timer.Start();
                }
                else
                {
                    Log.Debug("Not starting service check in timer, app state lower than Configured or connection/disconnection in progress");
                }
            }
            else
            {
                Log.Debug("Service check in timer already enabled");
            }
        }

        /// <summary>
        /// When the states don't qualify, nothing happens and the timer is left as it is.
        /// </summary>
        public async void PerformServiceCheckIn()
        {
            ISettingsService.ConfigurationState state = settingsService.State;
            ISecureEdgeService.ConnectionState secureEdgeServiceState = secureEdgeService.GetConnectionState();
            if (state >= ISettingsService.ConfigurationState.Configured
                && (secureEdgeServiceState == ISecureEdgeService.ConnectionState.Connected
                    || secureEdgeServiceState == ISecureEdgeService.ConnectionState.Disconnected))
            {
                if (timer.IsEnabled)
                {
                    // Stopping before the await keeps later ticks from starting a second check-in
                    // while this one runs.
                    timer.Stop();
                }

                Log.Debug($"Performing scheduled service check in. Current state: {secureEdgeServiceState}");

                await secureEdgeService.PerformServiceCheckIn();

                // Restarting through the gate keeps the timer off if either state changed during
                // the await.
                StartCheckInTimerIfNeeded();
            }
        }

        /// <summary>
        /// Adapts the timer's Tick event signature to the parameterless check-in.
        /// </summary>
        private void PerformServiceCheckIn(object sender, EventArgs args)
        {
            PerformServiceCheckIn();
        }
    }
}
