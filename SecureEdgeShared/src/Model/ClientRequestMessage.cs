using System;

namespace SecureEdgeShared.Model
{
    /// <summary>
    /// The operations the tray app asks of the JalleRia service over its named pipe.
    /// </summary>
    public enum RequestMessageOperation
    {
        IsConnected,
        Connect,
        Update,
        Disconnect,
        StartWireGuardTunnelServicePipe,
        LocalStatisticsCheck,
    }

    /// <summary>
    /// One request from the tray app, written to the service's pipe with a BinaryFormatter.
    /// </summary>
    [Serializable]
    public class ClientRequestMessage
    {
        public RequestMessageOperation MessageType { get; set; }
        public WireGuardConfig Config { get; set; }
        public string WireGuardPrivateKey { get; set; }
    }
}
