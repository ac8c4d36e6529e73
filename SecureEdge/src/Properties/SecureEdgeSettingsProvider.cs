/*
 * Loads the deployment settings once from the JSON file beside the executable and exposes them as
 * one process-wide instance; Json.NET fills the properties through their public setters.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Serilog.Events;

namespace SecureEdge.Properties
{
    /// <summary>
    /// The deployment's settings, read from SecureEdgeSettings.json beside the app, so that a
    /// deployment changes them without a rebuild.
    /// </summary>
    public class SecureEdgeSettingsProvider
    {
        /// <summary>
        /// This only builds the path; nothing in this class reads that file.
        /// </summary>
        public static string InitialInstallSettingsFilePath => Path.Combine(AppContext.BaseDirectory, "InstallSettings.xml");

        /// <summary>
        /// The file is read and parsed on the first access to Current. A missing or malformed file
        /// throws there, and Lazy rethrows that same exception on every later access.
        /// </summary>
        private static readonly Lazy<SecureEdgeSettingsProvider> current = new Lazy<SecureEdgeSettingsProvider>(() =>
            JsonConvert.DeserializeObject<SecureEdgeSettingsProvider>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SecureEdgeSettings.json"))));

        public static SecureEdgeSettingsProvider Current => current.Value;

        /// <summary>
        /// A key that is absent from the JSON leaves its property at the default: null, 0, false,
        /// or Verbose for the log level.
        /// </summary>
        public string ApiHost { get; set; }
        public string BaseApiPath { get; set; }
        public int CheckInInterval { get; set; }
        public int ConfiguredCheckInInterval { get; set; }
        public int InitialHealthCheckDelay { get; set; }
        public int LocalHealthCheckInterval { get; set; }
        public int LocalHealthCheckTransferredBytesThreshold { get; set; }
        public int RemoteHealthCheckInterval { get; set; }
        public int RemoteHealthCheckTimeout { get; set; }
        public int RemoteHealthCheckFailureThreshold { get; set; }
        public bool IsHealthCheckDisconnectOverrideEnabled { get; set; }
        public int ServiceCheckInInterval { get; set; }
        public LogEventLevel FileMinimumLogLevel { get; set; }
        public string RMMDeviceUID { get; set; }
    }
}
