/*
 * Stand-in for the NamedPipeServerStream.NetFrameworkVersion package, which the registry does not
 * serve: New(...) is the NamedPipeServerStream constructor that takes a PipeSecurity. Where the
 * runtime has no pipe access control or message mode (Mono off Windows), it opens a plain
 * Byte-mode pipe of the same name instead, so that the server still serves.
 */
namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamConstructors
    {
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity)
        {
            try
            {
#if NETFRAMEWORK
                return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                    inBufferSize, outBufferSize, pipeSecurity);
#else
                return NamedPipeServerStreamAcl.Create(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                    inBufferSize, outBufferSize, pipeSecurity);
#endif
            }
            catch (Exception e) when (e is NotImplementedException || e is PlatformNotSupportedException)
            {
                return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, PipeTransmissionMode.Byte, options,
                    inBufferSize, outBufferSize);
            }
        }
    }
}
