/*
 * Exposes two kinds of settings. Read-only deployment settings are forwarded to
 * SecureEdgeSettingsProvider.Current. Persisted client state lives in a StoredSettings object,
 * loaded from Configuration.json under the roaming application data folder at construction and
 * rewritten whole on every change. Property setters go through Set, which saves the file and
 * raises PropertyChanged but does not recompute State. Callers run UpdateState, which derives the
 * configuration state from which stored fields are filled in and then raises StateChanged.
 */
using Microsoft.Win32;
using SecureEdgeShared;
using SecureEdgeShared.Model;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using SecureEdge.Properties;
using JsonSerializer = SecureEdgeShared.JsonSerializer;

namespace SecureEdge.Service
{
    public interface ISettingsService : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Recomputed on every access. The file sits in a two-level folder under roaming
        /// application data.
        /// </summary>
        static string SettingsBasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obvenia", "Secure Edge");
        static string ConfigurationFileName = "Configuration.json";
        /// <summary>
        /// ComputeState does not test these values in numeric order. Rejected is tested before
        /// Pending, so the numbers do not describe a progression.
        /// </summary>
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

        /// <summary>
        /// Raised on every UpdateState call, even when the state did not change.
        /// </summary>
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
    /// Serves the deployment settings and keeps the client's own state in Configuration.json, from
    /// which the configuration state is worked out.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// The exact shape written to and read from the JSON file. AutoReconnect starts as true for
        /// a new object, so a reset turns reconnecting back on.
        /// </summary>
        private class StoredSettings
        {
            public string ClientUuid { get; set; }
            public string OrganizationCode { get; set; }
            public string OAuthClientId { get; set; }
            public string OAuthConnection { get; set; }
            public string OAuthDomain { get; set; }
            public string OAuthRedirectUrl { get; set; }
            public string OrganizationName { get; set; }
            public string ClientKey { get; set; }
            public string ClientSecret { get; set; }
            public string WireGuardPrivateKey { get; set; }
            public string WireGuardPublicKey { get; set; }
            public bool IsRejected { get; set; }
            public ISettingsService.RejectionReason RejectReason { get; set; }
            public int ConfigSequenceNumber { get; set; }
            public WireGuardConfig Config { get; set; }
            public DateTime? ConnectDateTime { get; set; }
            public bool AutoReconnect { get; set; } = true;
        }

        /// <summary>
        /// Per-instance lock, so only writes through this instance are serialized.
        /// </summary>
        private readonly object fileLock = new object();
        private readonly string filePath;
        /// <summary>
        /// Captured once per instance, so every forwarding property reads the same provider.
        /// </summary>
        private readonly SecureEdgeSettingsProvider provider = SecureEdgeSettingsProvider.Current;
        /// <summary>
        /// Replaced wholesale by ResetClientState, otherwise mutated in place by Set.
        /// </summary>
        private StoredSettings stored;

        public event EventHandler<StateChangedArgs> StateChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A missing file gives empty settings, hence Unassociated. State is set directly here, so
        /// no events fire during construction.
        /// </summary>
        public SettingsService()
        {
            filePath = Path.Combine(ISettingsService.SettingsBasePath, ISettingsService.ConfigurationFileName);
            stored = File.Exists(filePath) ? JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(filePath)) : new StoredSettings();
            State = ComputeState();
        }

        public Serilog.Events.LogEventLevel fileMinimumLogLevel => provider.FileMinimumLogLevel;
        public string ApiHost => provider.ApiHost;
        public string BaseApiPath => provider.BaseApiPath;
        public int CheckInInterval => provider.CheckInInterval;
        public int ConfiguredCheckInInterval => provider.ConfiguredCheckInInterval;
        public int InitialHealthCheckDelay => provider.InitialHealthCheckDelay;
        public int LocalHealthCheckInterval => provider.LocalHealthCheckInterval;
        public int LocalHealthCheckTransferredBytesThreshold => provider.LocalHealthCheckTransferredBytesThreshold;
        public int RemoteHealthCheckInterval => provider.RemoteHealthCheckInterval;
        public int RemoteHealthCheckTimeout => provider.RemoteHealthCheckTimeout;
        public int RemoteHealthCheckFailureThreshold => provider.RemoteHealthCheckFailureThreshold;
        public bool IsHealthCheckDisconnectOverrideEnabled => provider.IsHealthCheckDisconnectOverrideEnabled;
        public int ServiceCheckInInterval => provider.ServiceCheckInInterval;
        public string RMMDeviceUID => provider.RMMDeviceUID;

        public ISettingsService.ConfigurationState State { get; private set; }

        /// <summary>
        /// PropertyChanged for State fires only on a real change, but StateChanged fires on every
        /// call with both the old and new values.
        /// </summary>
        public void UpdateState()
        {
            var initialState = State;
            State = ComputeState();
            if (State != initialState)
            {
                OnPropertyChanged(nameof(State));
            }
            StateChanged?.Invoke(this, new StateChangedArgs(initialState, State));
        }

        /// <summary>
        /// Keeps only the client UUID, so the device identity survives while everything else
        /// returns to defaults. That makes the state Unassociated. No per-property PropertyChanged
        /// events are raised.
        /// </summary>
        public void ResetClientState()
        {
            var clientUuid = stored.ClientUuid;
            stored = new StoredSettings { ClientUuid = clientUuid };
            Save();
            UpdateState();
        }

        /// <summary>
        /// Clears the tunnel keys, rejection flag, sequence number, config and connect time. It
        /// keeps the organization, OAuth and client key/secret fields, so ComputeState returns
        /// Paired if those are still set. RejectReason and AutoReconnect are left unchanged.
        /// </summary>
        public void ResetClientStateToPaired()
        {
            stored.WireGuardPrivateKey = null;
            stored.WireGuardPublicKey = null;
            stored.IsRejected = false;
            stored.ConfigSequenceNumber = 0;
            stored.Config = null;
            stored.ConnectDateTime = null;
            Save();
            UpdateState();
        }

        /// <summary>
        /// The first read with no stored UUID generates one and saves it, so a read can write the
        /// file. CallerMemberName resolves to ClientUuid inside the getter, so the event names this
        /// property.
        /// </summary>
        public string ClientUuid
        {
            get
            {
                if (stored.ClientUuid == null)
                {
                    Set(Guid.NewGuid().ToString(), (s, v) => s.ClientUuid = v);
                }
                return stored.ClientUuid;
            }
        }

        /// <summary>
        /// Passes the name explicitly because CallerMemberName would otherwise give
        /// ClearClientUuid. The next read generates a new UUID.
        /// </summary>
        public void ClearClientUuid() => Set<string>(null, (s, v) => s.ClientUuid = v, nameof(ClientUuid));

        /// <summary>
        /// Each assignment rewrites the whole file, even when the value is unchanged. Changes
        /// affecting State take effect only after UpdateState.
        /// </summary>
        public string OrganizationCode { get => stored.OrganizationCode; set => Set(value, (s, v) => s.OrganizationCode = v); }
        public string OAuthClientId { get => stored.OAuthClientId; set => Set(value, (s, v) => s.OAuthClientId = v); }
        public string OAuthConnection { get => stored.OAuthConnection; set => Set(value, (s, v) => s.OAuthConnection = v); }
        public string OAuthDomain { get => stored.OAuthDomain; set => Set(value, (s, v) => s.OAuthDomain = v); }
        public string OAuthRedirectUrl { get => stored.OAuthRedirectUrl; set => Set(value, (s, v) => s.OAuthRedirectUrl = v); }
        public string OrganizationName { get => stored.OrganizationName; set => Set(value, (s, v) => s.OrganizationName = v); }
        public string ClientKey { get => stored.ClientKey; set => Set(value, (s, v) => s.ClientKey = v); }
        public string ClientSecret { get => stored.ClientSecret; set => Set(value, (s, v) => s.ClientSecret = v); }
        public string WireGuardPrivateKey { get => stored.WireGuardPrivateKey; set => Set(value, (s, v) => s.WireGuardPrivateKey = v); }
        public string WireGuardPublicKey { get => stored.WireGuardPublicKey; set => Set(value, (s, v) => s.WireGuardPublicKey = v); }
        public bool IsRejected { get => stored.IsRejected; set => Set(value, (s, v) => s.IsRejected = v); }
        public ISettingsService.RejectionReason RejectReason { get => stored.RejectReason; set => Set(value, (s, v) => s.RejectReason = v); }
        public int ConfigSequenceNumber { get => stored.ConfigSequenceNumber; set => Set(value, (s, v) => s.ConfigSequenceNumber = v); }
        public WireGuardConfig Config { get => stored.Config; set => Set(value, (s, v) => s.Config = v); }
        public DateTime? ConnectDateTime { get => stored.ConnectDateTime; set => Set(value, (s, v) => s.ConnectDateTime = v); }
        public bool AutoReconnect { get => stored.AutoReconnect; set => Set(value, (s, v) => s.AutoReconnect = v); }

        /// <summary>
        /// Checks run in order and the first missing piece wins. For example, organization code,
        /// OAuth client id, client key/secret and public key all set, not rejected, Config null
        /// gives Pending. Only the public key is checked, not the private key.
        /// </summary>
        private ISettingsService.ConfigurationState ComputeState()
        {
            if (stored.OrganizationCode == null || stored.OAuthClientId == null)
                return ISettingsService.ConfigurationState.Unassociated;
            if (stored.ClientKey == null || stored.ClientSecret == null)
                return ISettingsService.ConfigurationState.Associated;
            if (stored.WireGuardPublicKey == null)
                return ISettingsService.ConfigurationState.Paired;
            if (stored.IsRejected)
                return ISettingsService.ConfigurationState.Rejected;
            if (stored.Config == null)
                return ISettingsService.ConfigurationState.Pending;
            return ISettingsService.ConfigurationState.Configured;
        }

        /// <summary>
        /// Order is mutate, save, notify. If Save throws, the in-memory value has already changed
        /// and no event is raised.
        /// </summary>
        private void Set<T>(T value, Action<StoredSettings, T> setter, [CallerMemberName] string propertyName = null)
        {
            setter(stored, value);
            Save();
            OnPropertyChanged(propertyName);
        }

        private void Save()
        {
            lock (fileLock)
            {
                // Creating the directory each time covers first use and a folder removed while
                // running. It does nothing if the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, JsonSerializer.Serialize(stored));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Extension for the configuration state enum to convert value to string description.
    /// </summary>
    public static class ConfigurationStateExtension
    {
        /// <summary>
        /// Maps each defined value to its name. Any other numeric value gives "Unknown State".
        /// </summary>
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

    /// <summary>
    /// InitialState and NewState can be equal, because UpdateState raises this on every call.
    /// </summary>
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
