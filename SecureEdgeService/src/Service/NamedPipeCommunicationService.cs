/*
 * Runs the server end of a named pipe that client programs use to control the service. Each
 * connection carries one serialized ClientRequestMessage. The message is passed to the
 * CentralControllerService method for its operation, and the reply is written back as one text
 * line before the connection is dropped. The server is started from the constructor and runs as a
 * loop that is never awaited. Any exception cancels the token and closes the pipe, which ends the
 * loop. A fresh pipe, token and loop are then built, so the server restarts itself instead of
 * stopping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using SecureEdgeShared.Model;
using static System.IO.Pipes.NamedPipeServerStreamConstructors;

namespace SecureEdgeService.Service
{
    /**
     * Handles named pipe communication from the UI
     */
    public class NamedPipeCommunicationService : INamedPipeCommunicationService
    {
        private const string pipeName = "82A9C428-7674-45D7-9B05-CD5E05B0485A";
        /// <summary>
        /// Replaced on every restart. The loop, the send methods and the finalizer all use
        /// whichever instance is current.
        /// </summary>
        private NamedPipeServerStream namedPipeServerStream;
        /// <summary>
        /// Also replaced on every restart. Cancelling it both stops the wait for a client and ends
        /// the loop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private readonly EventLog eventLog;
        private readonly CentralControllerService centralControllerService;

        /// <summary>
        /// Listening starts inside the constructor, so requests can arrive as soon as the object
        /// exists.
        /// </summary>
        public NamedPipeCommunicationService(EventLog eventLog, CentralControllerService centralControllerService)
        {
            eventLog.WriteEntry("Initializing named pipe communication service");
            this.eventLog = eventLog;
            this.centralControllerService = centralControllerService;
            PrepareAndStartServerPipe();
        }

        // destructor
        ~NamedPipeCommunicationService()
        {
            // Runs only when the garbage collector finalizes the object. It releases the current
            // token source and pipe.
            eventLog.WriteEntry("Deconstructing named pipe communication service");
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
            if (namedPipeServerStream != null)
            {
                namedPipeServerStream.Dispose();
                namedPipeServerStream = null;
            }
        }

        private void SendMessageViaNamedPipe(ServiceResponseMessage messageToSend)
        {
            // Clients receive only the name of the response type, such as Connected or
            // Disconnected, not the payload.
            SendMessageViaNamedPipe(messageToSend.MessageType.ToString());
        }

        private void SendMessageViaNamedPipe(string messageToSend)
        {
            try
            {
                // A new writer per message that is never disposed, so the pipe stays open. Send
                // errors are logged and not passed to the caller.
                StreamWriter streamWriter =
                    new StreamWriter(namedPipeServerStream);
                streamWriter.WriteLine(messageToSend);
                streamWriter.Flush();
                namedPipeServerStream.Flush();
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("Unexpected Exception on sending message to client: " + e.Message, EventLogEntryType.Error);
            }
        }

        private void PrepareAndStartServerPipe()
        {
            eventLog.WriteEntry("Setting up token before starting the named pipe server...", EventLogEntryType.Information);

            // Skips setup while a client is still connected to the current pipe.
            if (namedPipeServerStream != null && namedPipeServerStream.IsConnected)
            {
                eventLog.WriteEntry("Attempted to prepare server pipe when already prepared", EventLogEntryType.Information);
                return;
            }

            // Needed to allow non-service processes to connect to the pipe
            PipeSecurity pipeSecurity = new PipeSecurity();
            try
            {
                // Authenticated users may read and write but not change the pipe's security, while
                // the service's own account gets full control.
                var authenticatedUserSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(authenticatedUserSid,
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            catch (NotImplementedException)
            {
                // Mono has no Windows user identities: the pipe opens without access rules there
                eventLog.WriteEntry("Pipe access rules are not supported on this platform", EventLogEntryType.Warning);
            }

            // Notice that we provide the pipesecurity etc to the namedpipeserverstream constructor
            namedPipeServerStream = New(pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                0,
                0,
                pipeSecurity);
            cancellationTokenSource = new CancellationTokenSource();

            // Not awaited. The loop runs synchronously until its first await, then continues in
            // the background while the constructor returns.
            ProcessNamedPipeServerMessage();
        }

        private async Task ProcessNamedPipeServerMessage()
        {
            // The writer and reader wrap the current pipe and are used for the whole life of this
            // loop.
            StreamWriter streamWriter =
                    new StreamWriter(namedPipeServerStream);
            StreamReader streamReader =
                    new StreamReader(namedPipeServerStream);

            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Waits for the next client, one at a time, since the pipe allows a single
                    // instance. Cancelling the token ends the wait with a cancellation exception.
                    await namedPipeServerStream.WaitForConnectionAsync(cancellationTokenSource.Token);
                    {
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {

                            // The binder limits deserialization to the request types listed in
                            // ClientRequestMessageBinder. Any other type throws, and the pipe
                            // restarts.
                            BinaryFormatter binaryFormatter = new BinaryFormatter() { Binder = new ClientRequestMessageBinder() };
                            var communicationMessage = (ClientRequestMessage)binaryFormatter.Deserialize(streamReader.BaseStream);

                            switch (communicationMessage.MessageType)
                            {
                                case RequestMessageOperation.IsConnected:
                                    var isConnectedResult = await centralControllerService.GetConnectionState(communicationMessage.Config);
                                    SendMessageViaNamedPipe(isConnectedResult);
                                    break;
                                case RequestMessageOperation.Connect:
                                    eventLog.WriteEntry("Connect message received", EventLogEntryType.Information);
                                    var connectResult = await centralControllerService.Connect(communicationMessage.Config, communicationMessage.WireGuardPrivateKey);
                                    SendMessageViaNamedPipe(connectResult);
                                    break;
                                // Applies a changed config by disconnecting and then connecting.
                                // Disconnect returns Connected only when removal succeeded, and
                                // only then does it reconnect.
                                case RequestMessageOperation.Update:
                                    {
                                        // We need to disconnect prior to updating in case there is a long standing connection in the tunnel service
                                        eventLog.WriteEntry("update message received", EventLogEntryType.Information);
                                        var response = await centralControllerService.Disconnect(communicationMessage.Config, communicationMessage.WireGuardPrivateKey);
                                        if (response.MessageType == ResponseMessageType.Connected)
                                        {
                                            var updateConnectResult = await centralControllerService.Connect(communicationMessage.Config, communicationMessage.WireGuardPrivateKey);
                                            SendMessageViaNamedPipe(updateConnectResult);
                                        }
                                        else
                                        {
                                            SendMessageViaNamedPipe(response);
                                        }
                                        break;
                                    }
                                case RequestMessageOperation.Disconnect:
                                    eventLog.WriteEntry("Disconnect message received", EventLogEntryType.Information);
                                    var disconnectResult = await centralControllerService.Disconnect(communicationMessage.Config, communicationMessage.WireGuardPrivateKey);
                                    SendMessageViaNamedPipe(disconnectResult);
                                    break;
                                case RequestMessageOperation.StartWireGuardTunnelServicePipe:
                                    eventLog.WriteEntry("Message received to tap into the wire guard status pipe");
                                    var wireGuardTunnelPipeResult = await centralControllerService.StartWireGuardTunnelPipe(communicationMessage.Config);
                                    SendMessageViaNamedPipe(wireGuardTunnelPipeResult);
                                    break;
                                case RequestMessageOperation.LocalStatisticsCheck:
                                    // Only the payload text is sent, such as
                                    // "tx_bytes=100;rx_bytes=250", not the response type.
                                    var result = await centralControllerService.LocalHistoryCheck();
                                    SendMessageViaNamedPipe(result.Payload);
                                    break;
                                default:
                                    eventLog.WriteEntry($"Unknown message sent: {communicationMessage.MessageType}", EventLogEntryType.Error);
                                    await streamWriter.WriteLineAsync("Unknown Message Sent");
                                    await streamWriter.FlushAsync();
                                    // The client is told before the exception is thrown. The
                                    // exception is then caught below and restarts the pipe.
                                    throw new ArgumentOutOfRangeException(communicationMessage.MessageType.ToString());
                            }
                        }
                        // Drops the client after a single request, so the next loop pass waits for
                        // a new connection on the same pipe.
                        namedPipeServerStream.Disconnect();
                    }
                }
                catch (TaskCanceledException)
                {
                    eventLog.WriteEntry("Caught cancellation exception processing named pipe");
                    // Every catch cleans up in the same way. Cancelling makes the while condition
                    // false, so the loop exits and the restart below runs.
                    CleanPipe(cancellationTokenSource, streamReader);
                }
                catch (IOException ioe)
                {
                    eventLog.WriteEntry("IO Exception: " + ioe.Message, EventLogEntryType.Error);
                    CleanPipe(cancellationTokenSource, streamReader);
                }
                catch (InvalidOperationException ioe)
                {
                    eventLog.WriteEntry("InvalidOperationException: " + ioe.Message, EventLogEntryType.Error);
                    CleanPipe(cancellationTokenSource, streamReader);
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry("Unexpected Exception: " + e.Message, EventLogEntryType.Error);
                    CleanPipe(cancellationTokenSource, streamReader);
                }
            }

            // Reached only after cancellation, so a fresh pipe and token are built, along with a
            // new loop that replaces this one.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                eventLog.WriteEntry("Cancellation Token was canceled");

                PrepareAndStartServerPipe();
            }
        }

        private void CleanPipe(CancellationTokenSource cancellationTokenSource, StreamReader streamReader)
        {
            eventLog.WriteEntry("Cleaning pipe in preparation for restart");
            // Cancel ends the loop. Closing the reader also closes the pipe stream it wraps.
            cancellationTokenSource.Cancel();
            streamReader.Close();
        }

        /**
         * Lets the formatter create only the types that a client request is made of
         */
        private sealed class ClientRequestMessageBinder : SerializationBinder
        {
            private static readonly Type[] requestTypes =
            {
                typeof(ClientRequestMessage), typeof(RequestMessageOperation), typeof(WireGuardConfig), typeof(WireGuardInterface),
                typeof(WireGuardPeer), typeof(AddressAndSubnetMask), typeof(Endpoint),
                typeof(List<WireGuardPeer>), typeof(List<AddressAndSubnetMask>), typeof(List<string>)
            };

            /// <summary>
            /// Resolves the name from the stream and accepts it only if it is in the list. A name
            /// that cannot be resolved gives null, which is not in the list, so it is rejected too.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (Array.IndexOf(requestTypes, type) < 0)
                {
                    throw new SerializationException("Unexpected type in client request: " + typeName);
                }
                return type;
            }
        }
    }
}
