/*
 * Schedules periodic concentrator check-ins through ISecureEdgeService with an injected timer. The
 * timer runs only while the configuration state is at least Paired and the connection is Connected
 * or Disconnected, and settings and connection events start or stop it as that changes. Each tick
 * stops the timer, awaits the check-in, and raises CheckInPerformed with the states before and
 * after. It then restarts the timer through StartCheckInTimerIfNeeded, which also picks the
 * interval.
 */
using System;
using System.Threading;
using Serilog;
using Timer = System.Timers.Timer;

namespace SecureEdge.Service
{
    internal class ConcentratorCheckInService : IConcentratorCheckInService
    {
        private readonly ISettingsService settingsService;
        private readonly ISecureEdgeService secureEdgeService;
        private readonly ITimer timer;

        public event EventHandler<CheckInPerformedArgs> CheckInPerformed;

        public ConcentratorCheckInService(ISettingsService settingsService, ISecureEdgeService secureEdgeService,
            ITimer timer)
        {
            this.settingsService = settingsService;
            this.secureEdgeService = secureEdgeService;
            this.timer = timer;

            settingsService.StateChanged += OnStateChanged;
            secureEdgeService.ConnectionStateChanged += OnConnectionStateChanged;
            this.timer.Tick += PerformConcentratorCheckIn;

            // Starts at once when the app is already paired and the connection is settled.
            StartCheckInTimerIfNeeded();
        }

        private void OnStateChanged(object sender, StateChangedArgs e)
        {
            if (e.NewState != e.InitialState)
            {
                // Relies on enum order: every state at or above Paired counts as paired.
                if (!timer.IsEnabled && e.NewState >= ISettingsService.ConfigurationState.Paired)
                {
                    StartCheckInTimerIfNeeded();
                    return;
                }

                if (timer.IsEnabled && e.NewState < ISettingsService.ConfigurationState.Paired)
                {
                    Log.Debug("Cancelling check in timer for less than Pending state");
                    timer.Stop();
                }
            }
        }

        private void OnConnectionStateChanged(object sender, ISecureEdgeService.ConnectionStateChangedArgs e)
        {
            // Settled states try to start the timer; connecting or disconnecting transitions stop
            // it.
            if (e.State == ISecureEdgeService.ConnectionState.Connected ||
                e.State == ISecureEdgeService.ConnectionState.Disconnected)
            {
                StartCheckInTimerIfNeeded();
            }
            else
            {
                Log.Debug("Cancelling check in timer for connecting/disconnecting state");
                timer.Stop();
            }
        }

        private void StartCheckInTimerIfNeeded()
        {
            if (!timer.IsEnabled)
            {
                var state = settingsService.State;
                // The interval is set only when starting, in seconds: ConfiguredCheckInInterval
                // when Configured, otherwise CheckInInterval; a value of 30 gives a 30 second
                // timer.
                if (state == ISettingsService.ConfigurationState.Configured)
                {
                    timer.Interval = TimeSpan.FromSeconds(this.settingsService.ConfiguredCheckInInterval);
                }
                else
                {
                    timer.Interval = TimeSpan.FromSeconds(this.settingsService.CheckInInterval);
                }

                var secureEdgeConnectionState = secureEdgeService.GetConnectionState();
                if (state >= ISettingsService.ConfigurationState.Paired &&
                    (secureEdgeConnectionState == ISecureEdgeService.ConnectionState.Connected ||
                     secureEdgeConnectionState == ISecureEdgeService.ConnectionState.Disconnected))
                {
                    Log.Debug("Starting check in timer");
                    timer.Start();
                }
                else
                {
                    Log.Debug(
                        "Not starting check in timer, app state lower than Pending or connection/disconnection in progress");
                }
            }
            else
            {
                Log.Debug("Check in timer already enabled");
            }
        }

        /// <summary>
        /// Rechecks the conditions because a tick can fire after the state changed; if they fail,
        /// nothing runs and the timer is not restarted here.
        /// </summary>
        public async void PerformConcentratorCheckIn()
        {
            var initialState = settingsService.State;
            var initialConnectionState = secureEdgeService.GetConnectionState();
            if (initialState >= ISettingsService.ConfigurationState.Paired &&
                (initialConnectionState == ISecureEdgeService.ConnectionState.Connected ||
                 initialConnectionState == ISecureEdgeService.ConnectionState.Disconnected))
            {
                if (timer.IsEnabled)
                {
                    // Stopped during the await so ticks cannot start overlapping check-ins.
                    timer.Stop();
                }

                Log.Debug($"Performing scheduled check in. Current state: {initialConnectionState}");
                var result = await secureEdgeService.PerformConcentratorCheckIn();
                // Read after the check-in so handlers can see whether it changed the configuration
                // state.
                var finalState = settingsService.State;
                var args = new CheckInPerformedArgs(result, initialState, finalState);
                CheckInPerformed?.Invoke(this, args);
                StartCheckInTimerIfNeeded();
            }
        }
        
        /// <summary>
        /// Adapts the timer's Tick signature to the public method.
        /// </summary>
        private void PerformConcentratorCheckIn(object sender, EventArgs args)
        {
            PerformConcentratorCheckIn();
        }
    }
}
