namespace SecureEdgeShared.Model
{
    public enum ResponseMessageType
    {
        Connected,
        Disconnected,
    }

    /// <summary>
    /// The service's answer to one request; the pipe carries MessageType's name, or the Payload.
    /// </summary>
    public class ServiceResponseMessage
    {
        public ResponseMessageType MessageType { get; set; }
        public string Payload { get; set; }
    }
}
