using Microsoft.Win32;
using SecureEdgeShared;
using SecureEdgeShared.Model;
using System;
using System.IO;
using JsonSerializer = SecureEdgeShared.JsonSerializer;

namespace SecureEdge.Service
{
    public interface ISettingsService : System.ComponentModel.INotifyPropertyChanged
    {
        static string SettingsBasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obvenia", "Secure Edge");
        static string ConfigurationFileName = "Configuration.json";
        public enum ConfigurationState
        {
            Unassociated = 0,
            Associated = 1,
            Paired = 2,
            Pending = 3,
            Rejected = 4,
            Configured = 5,
        }

        public enum RejectionReason
        {
            Admin = 0,
            Safecheck = 1,
        }

        event EventHandler<StateChangedArgs> StateChanged;

        Serilog.Events.LogEventLevel fileMinimumLogLevel { get; }

        string ApiHost { get; }

        string BaseApiPath { get; }

        int CheckInInterval { get; }

        int ConfiguredCheckInInterval { get; }

        int InitialHealthCheckDelay { get; }

        int LocalHealthCheckInterval { get; }

        int LocalHealthCheckTransferredBytesThreshold { get; }

        int RemoteHealthCheckInterval { get; }

        int RemoteHealthCheckTimeout { get; }

        int RemoteHealthCheckFailureThreshold { get; }

        bool IsHealthCheckDisconnectOverrideEnabled { get; }

        int ServiceCheckInInterval { get; }

        ConfigurationState State { get; }

        void UpdateState();

        void ResetClientState();

        void ResetClientStateToPaired();

        string ClientUuid { get; }

        void ClearClientUuid();

        string OrganizationCode { get; set; }

        string OAuthClientId { get; set; }

        string OAuthConnection { get; set; }

        string OAuthDomain { get; set; }

        string OAuthRedirectUrl { get; set; }

        string OrganizationName { get; set; }

        string ClientKey { get; set; }

        string ClientSecret { get; set; }

        string WireGuardPrivateKey { get; set; }

        string WireGuardPublicKey { get; set; }

        bool IsRejected { get; set; }

        RejectionReason RejectReason { get; set; }

        int ConfigSequenceNumber { get; set; }

        WireGuardConfig Config { get; set; }

        DateTime? ConnectDateTime { get; set; }

        bool AutoReconnect { get; set; }

        string RMMDeviceUID { get; }
    }

    /// <summary>
    /// Extension for the configuration state enum to convert value to string description.
    /// </summary>
    public static class ConfigurationStateExtension
    {
        public static string ToString(this ISettingsService.ConfigurationState state)
        {
            return state switch
            {
                ISettingsService.ConfigurationState.Unassociated => "Unassociated",
                ISettingsService.ConfigurationState.Associated => "Associated",
                ISettingsService.ConfigurationState.Paired => "Paired",
                ISettingsService.ConfigurationState.Pending => "Pending",
                ISettingsService.ConfigurationState.Rejected => "Rejected",
                ISettingsService.ConfigurationState.Configured => "Configured",
                _ => "Unknown State",
            };
        }
    }

    public class StateChangedArgs : EventArgs
    {
        public ISettingsService.ConfigurationState InitialState { get; }
        public ISettingsService.ConfigurationState NewState { get; }

        public StateChangedArgs(ISettingsService.ConfigurationState initialState, ISettingsService.ConfigurationState newState)
        {
            InitialState = initialState;
            NewState = newState;
        }
    }
}
