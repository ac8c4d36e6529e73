/*
 * Declares the contract between the tray UI and the service layer: setup steps (associate, pair,
 * re-key, log out), tunnel control, check-ins and a local health check, most of them asynchronous.
 * Outcomes come back as Result values rather than exceptions. Changes in the tunnel's state are
 * pushed to listeners through ConnectionStateChanged.
 */
using System;
using System.Threading.Tasks;

namespace SecureEdge.Service
{
    public interface ISecureEdgeService
    {
        /// <summary>
        /// Success is shown only by ErrorType being null; a Result built with a null type counts as
        /// successful whatever its message.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// These are shared instances. Test outcomes with IsSuccessful, because an equal Result
            /// built elsewhere is a different object and reference comparison would fail.
            /// </summary>
            public static readonly Result Success = new Result(null, null);
            public static readonly Result UnknownFailure = new Result("unknown", "An unknown error occurred.");
            public static readonly Result ConnectionLimit = new Result("connection_limit", "The connection limit of the license has been reached.");

            public string ErrorType { get; }
            public string ErrorMessage { get; }
            public bool IsSuccessful => ErrorType == null;

            public Result(string errorType, string errorMessage)
            {
                ErrorType = errorType;
                ErrorMessage = errorMessage;
            }
        }

        public enum ConnectionState
        {
            Disconnected,
            Connecting,
            Connected,
            Disconnecting,
        }

        /// <summary>
        /// Carries both a connect Result and a disconnect Result, so a handler can report either
        /// outcome from one event.
        /// </summary>
        public class ConnectionStateChangedArgs : EventArgs
        {
            public bool IsSilent { get; }
            public string ConfigName { get; }
            public ConnectionState State { get; }
            public Result ConnectResult { get; }
            public Result DisconnectResult { get; }

            public ConnectionStateChangedArgs(bool isSilent, string configName, ConnectionState state, Result connectResult, Result disconnectResult)
            {
                IsSilent = isSilent;
                ConfigName = configName;
                State = state;
                ConnectResult = connectResult;
                DisconnectResult = disconnectResult;
            }
        }

        event EventHandler<ConnectionStateChangedArgs> ConnectionStateChanged;

        Task InitializeWithOrganizationCodeFromInstall { get; }

        Task<Result> PerformAssociate();
        Task<Result> PerformPair(string accessToken);
        Task<Result> PerformConcentratorCheckIn();
        Task<Result> PerformReKey(string accessToken);
        Task PerformServiceCheckIn();
        Task<bool> PerformLogOut();
        ConnectionState GetConnectionState();
        Task<Result> Connect(bool silent = false);
        Task<Result> Disconnect(bool silent);
        Task<Result> Update(bool silent = false);
        void StartWireGuardTunnelPipe();
        Task<string> PerformLocalHealthCheck();
        void AssociateWithOrganization(string organizationCode);
        void ClearOrganizationAssociation();
        void Unpair();
    }
}
