/*
 * Immutable event payloads. One carries a check-in result with the configuration state before and
 * after it. The other carries what HealthCheckService raises after each check: the resulting state
 * and when the current run of remote DNS failures began, or null if there is none.
 */
using System;

namespace SecureEdge.Service
{
    public class CheckInPerformedArgs : EventArgs
    {
        public ISecureEdgeService.Result Result { get; }
        public ISettingsService.ConfigurationState InitialState { get; }
        public ISettingsService.ConfigurationState NewState { get; }

        public CheckInPerformedArgs(ISecureEdgeService.Result result, ISettingsService.ConfigurationState initialState, ISettingsService.ConfigurationState newState)
        {
            Result = result;
            InitialState = initialState;
            NewState = newState;
        }

    }

    public class HealthCheckPerformedArgs : EventArgs
    {
        public HealthCheckState State { get; }
        public DateTime? RemoteDnsFailureStartTime { get;  }

        public HealthCheckPerformedArgs(HealthCheckState state, DateTime? remoteDNSFailureStartTime)
        {
            State = state;
            RemoteDnsFailureStartTime = remoteDNSFailureStartTime;
        }
    }
}
