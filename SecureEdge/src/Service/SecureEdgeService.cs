/*
 * Runs the client side of a VPN connection. It talks to a remote HTTP API under an organization
 * code and to a local service over a named pipe. Association fetches login settings. Pairing
 * trades an access token and a new public key for a client key and secret, which then sign every
 * authenticated request. Check-ins report tunnel status and install or drop the config the server
 * returns. Connect, Disconnect and Update send that config to the local service and raise
 * ConnectionStateChanged. The persisted settings state decides which requests may run, so
 * association must come before pairing, and pairing before check-in or re-key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SecureEdge.Model;
using SecureEdge.Properties;
using SecureEdgeShared.Logging;
using SecureEdgeShared.Model;
using Serilog;

namespace SecureEdge.Service
{
    public class SecureEdgeService : ISecureEdgeService
    {
        /// <summary>
        /// Error type returned when a request is refused because of local state rather than a
        /// server reply. Callers can compare a Result's error type against it.
        /// </summary>
        public static readonly string InvalidStateForRequestErrorType = "InvalidStateForRequest";

        private readonly ISettingsService settingsService;

        /// <summary>
        /// Stays null while no organization code is known. It is rebuilt each time the association
        /// changes, because its base address contains the organization code.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// In-memory tunnel state. Apart from the constructor, it changes only inside
        /// SetConfigConnectionState, which also raises the change event.
        /// </summary>
        private ISecureEdgeService.ConnectionState connectionState;

        /// <summary>
        /// Also forms part of every request path through GetBasePath, including the path that is
        /// signed.
        /// </summary>
        private string organizationCode;
        /// <summary>
        /// Client key from pairing, sent in the Authorization header. The constructor keeps it only
        /// when the secret is present as well.
        /// </summary>
        private string key;
        /// <summary>
        /// HMAC key for the Signature header. It is held in memory alongside the persisted copy in
        /// settings and cleared together with the key.
        /// </summary>
        private string secret;

        /// <summary>
        /// Maps each org code to the license data from the most recent "ready" config.
        /// ProcessConfigDto rebuilds it on every call, and CheckConnectionLimit reads it before a
        /// connect.
        /// </summary>
        private ConcurrentDictionary<string, ConfigDTO.SecureEdgeConfigDTO.WireGuardConfigDTO.LicenseDTO> currentConfigConnections = new ConcurrentDictionary<string, ConfigDTO.SecureEdgeConfigDTO.WireGuardConfigDTO.LicenseDTO>();

        /// <summary>
        /// Pipe name the local service listens on. Both sides must use the same value.
        /// </summary>
        private const string ServicePipeName = "82A9C428-7674-45D7-9B05-CD5E05B0485A";

        /// <summary>
        /// Raised by SetConfigConnectionState when the state changes or when a connect or
        /// disconnect result is reported.
        /// </summary>
        public event EventHandler<ISecureEdgeService.ConnectionStateChangedArgs> ConnectionStateChanged;

        /// <summary>
        /// Holds the task started by the constructor. Callers can await it to learn when the
        /// install-time association attempt has finished.
        /// </summary>
        public Task InitializeWithOrganizationCodeFromInstall { get; private set; }

        /// <summary>
        /// Restores state from persisted settings and starts the install-file association without
        /// waiting for it. The tunnel state starts as Connected only when a saved config is marked
        /// installed; otherwise it starts as Disconnected.
        /// </summary>
        public SecureEdgeService(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            // Read before the install-file step runs, because that step may assign this field
            // itself.
            organizationCode = settingsService.OrganizationCode;
            // Stored, not awaited, so construction does not block on the network round trip that
            // association needs.
            InitializeWithOrganizationCodeFromInstall = InitializeWithOrganizationCodeFromInstallAsync();

            if (organizationCode != null)
            {
                httpClient = new HttpClient();
                ConfigureHttpClient(httpClient);
            }
            else
            {
                httpClient = null;
            }

            key = settingsService.ClientKey;
            secret = settingsService.ClientSecret;
            // Keeps the credentials all-or-nothing: a key without a secret would produce an
            // Authorization header that cannot be signed.
            if (key == null || secret == null)
            {
                key = null;
                secret = null;
            }

            var config = settingsService.Config;
            // A missing config and a config that is not installed both mean no tunnel is up at
            // startup.
            if (config == null || !config.IsInstalled)
            {
                connectionState = ISecureEdgeService.ConnectionState.Disconnected;
                return;
            }
            connectionState = ISecureEdgeService.ConnectionState.Connected;
        }

        /// <summary>
        /// Used only when no organization code is saved yet. It reads the code from the install
        /// settings XML, associates with it and tries the bootstrap call. If that call fails, it
        /// clears the association so a bad code is not kept.
        /// </summary>
        private async Task InitializeWithOrganizationCodeFromInstallAsync()
        {
            if (settingsService.OrganizationCode != null)
            {
                return;
            }

            if (File.Exists(SecureEdgeSettingsProvider.InitialInstallSettingsFilePath))
            {
                var installSettings = XDocument.Load(SecureEdgeSettingsProvider.InitialInstallSettingsFilePath);
                // Takes the first OrganizationCode element found anywhere in the document.
                organizationCode = installSettings.Descendants("OrganizationCode").First().Value;
                settingsService.OrganizationCode = organizationCode;
                // Also unpairs and builds the HTTP client that PerformAssociate needs, and
                // persists the code before the server has accepted it.
                AssociateWithOrganization(organizationCode);

                var result = await PerformAssociate();
                if (result.IsSuccessful)
                {
                    Log.Information("Associate succeeded with Organization Code added during install");
                }
                else
                {
                    // Undoes the association made above, so the settings go back to having no
                    // organization code.
                    ClearOrganizationAssociation();
                    Log.Error("Associate failed with Organization Code given at install: {ErrorMessage} ({ErrorType})", result.ErrorMessage, result.ErrorType);
                }
            }
        }

        /// <summary>
        /// Sends an unauthenticated GET to client_bootstrap. It persists the login settings only
        /// when the instance and its client id, connection, domain and redirect URL are all
        /// present. UpdateState then lets the settings recompute their configuration state.
        /// </summary>
        public async Task<ISecureEdgeService.Result> PerformAssociate()
        {
            if (httpClient == null)
            {
                return new ISecureEdgeService.Result(InvalidStateForRequestErrorType, "Invalid state for association request.");
            }

            // The bool argument selects the overload without a body. Passing false means no
            // Authorization or Signature header is added.
            var response = await SendAsync(HttpMethod.Get, "client_bootstrap", false);
            if (response == null || !response.IsSuccessStatusCode)
            {
                // A null response means sending threw. Both cases go through the same error-body
                // parsing.
                return await GetResultForFailureStatusCode(response);
            }

            var content = await response.Content.ReadAsAsync<AssociateResponseDTO>();
            Log.Debug("Associate response content: {@Response}", content);
            // The organization name is not part of this check, so it can be stored as null.
            if (content.Instance != null && content.Instance.ClientId != null && content.Instance.Connection != null && content.Instance.Domain != null && content.Instance.RedirectUrl != null)
            {
                settingsService.OAuthClientId     = content.Instance.ClientId;
                settingsService.OAuthConnection   = content.Instance.Connection;
                settingsService.OAuthDomain       = content.Instance.Domain;
                settingsService.OAuthRedirectUrl  = content.Instance.RedirectUrl;
                settingsService.OrganizationName = content.Instance.OrganizationName;

                settingsService.UpdateState();
                return ISecureEdgeService.Result.Success;
            }
            return ISecureEdgeService.Result.UnknownFailure;
        }

        /// <summary>
        /// Allowed only in the Associated state. It posts the access token and a new public key to
        /// "client". On an accepted reply it stores the returned credentials and the new key pair,
        /// then resets the config so the next check-in installs one from scratch.
        /// </summary>
        public async Task<ISecureEdgeService.Result> PerformPair(string accessToken)
        {
            if (settingsService.State != ISettingsService.ConfigurationState.Associated)
            {
                return new ISecureEdgeService.Result(InvalidStateForRequestErrorType, "Invalid state for pair request.");
            }

            // A new pair on every attempt. The private half is never sent and is stored only after
            // the server accepts the public half.
            var keyPair = Keypair.Generate();

            var requestContent = new PairReKeyRequestDTO(accessToken, keyPair.Public);
            // Used only for the debug log. SendAsync serializes the real request for the wire.
            var redactedContent = new PairReKeyRequestDTO("<redacted>", keyPair.Public);
            var response = await SendAsync(HttpMethod.Post, "client", requestContent, redactedContent);
            if (response == null || !response.IsSuccessStatusCode)
            {
                return await GetResultForFailureStatusCode(response);
            }

            var content = await response.Content.ReadAsAsync<PairResponseDTO>();
            // Copy of the reply with its credentials masked, so only the status reaches the log.
            var redactedResponse = new PairResponseDTO
            {
                AppAuth = new PairResponseDTO.AppAuthDTO
                {
                    ClientKey = "<redacted>",
                    ClientSecret = "<redacted>"
                },
                Status = content.Status
            };
            Log.Debug("Pair response content: {@Response}", redactedResponse);
            // A pair_rejected status still counts as a successful pairing here. The rejection is
            // recorded later, when a check-in reply passes through ProcessConfigDto.
            if ((content.Status == "ready" || content.Status == "approval_pending" || content.Status == "pair_rejected") && content.AppAuth?.ClientKey != null && content.AppAuth?.ClientSecret != null)
            {
                settingsService.ClientKey = content.AppAuth.ClientKey;
                settingsService.ClientSecret = content.AppAuth.ClientSecret;
                settingsService.WireGuardPrivateKey = keyPair.Private;
                settingsService.WireGuardPublicKey = keyPair.Public;
                key = content.AppAuth.ClientKey;
                secret = content.AppAuth.ClientSecret;
                // Clears any earlier rejection; a check-in reply can set it again.
                settingsService.IsRejected = false;
                // With sequence number 0 and no config, the next "ready" check-in always installs
                // its config, because ProcessConfigDto accepts any config when none is stored.
                settingsService.ConfigSequenceNumber = 0;
                settingsService.Config = null;
                settingsService.UpdateState();
                return ISecureEdgeService.Result.Success;
            }
            return ISecureEdgeService.Result.UnknownFailure;

        }

        /// <summary>
        /// Needs a state beyond Paired, which relies on the order of the enum values. It reports
        /// the stored sequence number and the current tunnel status to client/status with a signed
        /// POST. It then applies the reply: new login settings, a config change or a drop back to
        /// Paired.
        /// </summary>
        public async Task<ISecureEdgeService.Result> PerformConcentratorCheckIn()
        {
            var state = settingsService.State;
            if (state <= ISettingsService.ConfigurationState.Paired)
            {
                return new ISecureEdgeService.Result(InvalidStateForRequestErrorType, "Invalid state for check in request.");
            }

            // Sends one less than the stored number. For example, stored 5 is sent as 4, and a
            // fresh pairing with 0 sends -1.
            var configSequenceNumber = settingsService.ConfigSequenceNumber - 1;
            var config = settingsService.Config;
            var connections = new List<CheckInRequestDTO.StatusDTO.ConnectionDTO>();
            // Without a config, the connections list is sent empty.
            if (config != null)
            {
                string connectionStateString;
                // Maps the enum to the status strings the API expects; any other value is reported
                // as "disconnected".
                if (connectionState == ISecureEdgeService.ConnectionState.Connecting)
                {
                    connectionStateString = "connecting";
                }
                else if (connectionState == ISecureEdgeService.ConnectionState.Disconnecting)
                {
                    connectionStateString = "disconnecting";
                }
                else if (connectionState == ISecureEdgeService.ConnectionState.Connected)
                {
                    connectionStateString = "connected";
                }
                else
                {
                    connectionStateString = "disconnected";
                }
                connections.Add(new CheckInRequestDTO.StatusDTO.ConnectionDTO
                {
                    OrgCode = config.OrgCode,
                    Status = connectionStateString
                });
            }

            var requestContent = new CheckInRequestDTO(configSequenceNumber, connections, settingsService.RMMDeviceUID);
            var response = await SendAsync(HttpMethod.Post, "client/status", requestContent, isAuthenticated: true);
            if (response != null && response.IsSuccessStatusCode)
            {
                var checkInResponse = await response.Content.ReadAsAsync<CheckInResponseDTO>();
                Log.Debug("Check-in response content: {@Response}", checkInResponse);
                // Replaces all four login settings at once, and only when the reply carries them.
                if (checkInResponse.Config != null && checkInResponse.Config.OidcInfo != null)
                {
                    settingsService.OAuthClientId = checkInResponse.Config.OidcInfo.ClientId;
                    settingsService.OAuthConnection = checkInResponse.Config.OidcInfo.Connection;
                    settingsService.OAuthDomain = checkInResponse.Config.OidcInfo.Domain;
                    settingsService.OAuthRedirectUrl = checkInResponse.Config.OidcInfo.RedirectUrl;
                }
                // A config reply is applied only from Pending onward. Leaving "ready" while
                // configured first takes the tunnel down silently, then ProcessConfigDto drops the
                // config.
                if ((checkInResponse.Status == "ready" || checkInResponse.Status == "approval_pending" || checkInResponse.Status == "pair_rejected") && state >= ISettingsService.ConfigurationState.Pending)
                {
                    if (state == ISettingsService.ConfigurationState.Configured && checkInResponse.Status != "ready")
                    {
                        await Disconnect(silent: true);
                    }
                    await ProcessConfigDto(checkInResponse.Status, checkInResponse.Config, checkInResponse.SoftClientConfigStatus);
                    settingsService.UpdateState();
                }
                else if (checkInResponse.Status == "needs_rekey" && state >= ISettingsService.ConfigurationState.Configured)
                {
                    // Drops the client back to Paired, the only state in which PerformReKey is
                    // accepted.
                    await Disconnect(silent: true);
                    settingsService.ResetClientStateToPaired();
                }
                // Any 2xx reply counts as success, even one whose status matches neither branch.
                return ISecureEdgeService.Result.Success;
            }
            if (response == null)
            {
                Log.Error("Check-in response was null");
            }
            else
            {
                // The body is read here only to log it; GetResultForFailureStatusCode below parses
                // it again for the error type.
                var stringContent = await response.Content.ReadAsStringAsync();
                if (stringContent != null && stringContent.Length > 0)
                {
                    Log.Error("Check-in response had non-success status code ({StatusCode}): {@Content}", (int)response.StatusCode, stringContent);
                }
                else
                {
                    Log.Error("Check-in response had non-success status code: {StatusCode}", (int)response.StatusCode);
                }
            }
            var result = await GetResultForFailureStatusCode(response);
            // Errors reporting the client as unassociated or unpaired wipe the whole client state
            // before the failure is returned.
            await CheckForUnassociatedClientResult(result.ErrorType);
            return result;
        }

        /// <summary>
        /// Allowed only in the Paired state. It sends a new public key with a signed PUT to
        /// client/keys, keeping the existing client key and secret. On an accepted status it stores
        /// the new key pair and applies the returned config.
        /// </summary>
        public async Task<ISecureEdgeService.Result> PerformReKey(string accessToken)
        {
            if (settingsService.State != ISettingsService.ConfigurationState.Paired)
            {
                return new ISecureEdgeService.Result(InvalidStateForRequestErrorType, "Invalid state for rekey request.");
            }

            var keyPair = Keypair.Generate();

            var requestContent = new PairReKeyRequestDTO(accessToken, keyPair.Public);
            var redactedContent = new PairReKeyRequestDTO("<redacted>", keyPair.Public);
            var response = await SendAsync(HttpMethod.Put, "client/keys", requestContent, redactedContent, isAuthenticated: true);
            if (response != null && response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsAsync<ReKeyResponseDTO>();
                Log.Debug("Re-key response content: {@Response}", content);
                if (content.Status == "ready" || content.Status == "approval_pending" || content.Status == "pair_rejected")
                {
                    settingsService.WireGuardPrivateKey = keyPair.Private;
                    settingsService.WireGuardPublicKey = keyPair.Public;

                    // With no soft-client status passed, a pair_rejected reply here is always
                    // recorded as an Admin rejection.
                    await ProcessConfigDto(content.Status, content.Config, null);

                    settingsService.UpdateState();

                    return ISecureEdgeService.Result.Success;
                }
                // A 2xx reply with an unrecognized status stores nothing, so the old key pair
                // stays in place.
                return ISecureEdgeService.Result.UnknownFailure;
            }
            var result = await GetResultForFailureStatusCode(response);
            await CheckForUnassociatedClientResult(result.ErrorType);
            return result;
        }

        /// <summary>
        /// Asks the local service whether the tunnel is up and adopts its answer, but only for a
        /// change between Connected and Disconnected. A Connecting or Disconnecting state in
        /// progress is left alone. Pipe errors are logged and change nothing.
        /// </summary>
        public async Task PerformServiceCheckIn()
        {
            string resultString;
            try
            {
                resultString = await SendMessageToServiceAndGetReply(RequestMessageOperation.IsConnected);
            }
            catch (Exception e)
            {
                Log.Error($"Encountered an unknown error while checking in with the service {e.Message}");
                return;
            }
            // Only the literal reply "Connected" maps to Success, so any other reply, including an
            // empty one, is read as Disconnected.
            var receivedConnectionState = resultFromServiceStatusString(resultString) == ISecureEdgeService.Result.Success ? ISecureEdgeService.ConnectionState.Connected : ISecureEdgeService.ConnectionState.Disconnected;
            if (connectionState == ISecureEdgeService.ConnectionState.Connected && receivedConnectionState == ISecureEdgeService.ConnectionState.Disconnected)
            {
                // Reported as a non-silent successful disconnect, so listeners learn that the
                // tunnel went down outside this client.
                SetConfigConnectionState(receivedConnectionState, false, null, ISecureEdgeService.Result.Success);
            }
            else if (connectionState == ISecureEdgeService.ConnectionState.Disconnected && receivedConnectionState == ISecureEdgeService.ConnectionState.Connected)
            {
                // Reported as a non-silent successful connect.
                SetConfigConnectionState(receivedConnectionState, false, ISecureEdgeService.Result.Success, null);
            }
        }

        public ISecureEdgeService.ConnectionState GetConnectionState()
        {
            return connectionState;
        }

        /// <summary>
        /// The public entry point always checks in first, so the connect uses the newest config and
        /// license counts.
        /// </summary>
        public async Task<ISecureEdgeService.Result> Connect(bool silent = false) => await Connect(performCheckIn: true, silent);

        /// <summary>
        /// Validates the state, marks it Connecting, optionally checks in and checks the license
        /// limit, then asks the local service to connect. Whatever happens, the finally block
        /// settles the state on Connected or Disconnected and reports the result.
        /// </summary>
        private async Task<ISecureEdgeService.Result> Connect(bool performCheckIn, bool silent = false)
        {
            Log.Verbose("SecureEdgeService.Connect Begin");
            ISecureEdgeService.Result result = ValidateConfigStateForOperation(isConnecting: true);
            if (result == ISecureEdgeService.Result.Success)
            {
                try
                {
                    Log.Verbose("SecureEdgeService.Connect Setting connecting states");
                    // While the state is Connecting, ValidateConfigStateForOperation refuses any
                    // other connect or disconnect. ProcessConfigDto also skips its tunnel update
                    // during the check-in below.
                    SetConfigConnectionState(ISecureEdgeService.ConnectionState.Connecting, silent);

                    if (performCheckIn)
                    {
                        Log.Verbose("SecureEdgeService.Connect Performing check-in");
                        result = await PerformConcentratorCheckIn();

                        // The call to PerformConcentratorCheckIn can unconfigure but succeed in case a newer config has since been installed
                        if (settingsService.Config == null)
                        {
                            result = new ISecureEdgeService.Result("internal", "The VPN is no longer configured after pre-connect check-in");
                        }

                        if (result == ISecureEdgeService.Result.Success)
                        {
                            Log.Verbose("SecureEdgeService.Connect Checking license connection limits");
                            // Must follow the check-in, because the check-in refills the license
                            // map that this reads.
                            result = CheckConnectionLimit();
                        }
                    }
                    if (result == ISecureEdgeService.Result.Success)
                    {
                        // The message carries settingsService.Config as it is now, so a config
                        // installed by the check-in above is the one sent.
                        var replyMsg = await SendMessageToServiceAndGetReply(RequestMessageOperation.Connect);
                        Log.Information($"Service sent {replyMsg} status message when attempting to connect");
                        result = resultFromServiceStatusString(replyMsg);
                    }
                }
                catch(Exception e)
                {
                    Log.Error($"Unknown exception on connect {e.Message}");
                    result = ISecureEdgeService.Result.UnknownFailure;
                }
                finally
                {
                    // This local shadows the field. Because it sits in finally, an exception still
                    // leaves the state Disconnected instead of Connecting.
                    var connectionState = result == ISecureEdgeService.Result.Success ? ISecureEdgeService.ConnectionState.Connected : ISecureEdgeService.ConnectionState.Disconnected;
                    Log.Verbose($"SecureEdgeService.Connect Finalizing connecting state: {connectionState}");
                    SetConfigConnectionState(connectionState, silent, connectResult: result);
                }
            }
            else
            {
                // The state is passed through unchanged, but the non-null result still raises the
                // event, which is how a validation failure reaches listeners.
                SetConfigConnectionState(connectionState, silent, connectResult: result);
            }
            Log.Verbose("SecureEdgeService.Connect End");
            return result;
        }

        /// <summary>
        /// Mirrors Connect without a check-in. It validates, marks Disconnecting, asks the local
        /// service to disconnect, then sets Disconnected on success or Connected on any failure.
        /// </summary>
        public async Task<ISecureEdgeService.Result> Disconnect(bool silent)
        {
            Log.Verbose("SecureEdgeService.Disconnect Begin");
            ISecureEdgeService.Result result = ValidateConfigStateForOperation(isConnecting: false);
            if (result == ISecureEdgeService.Result.Success)
            {
                Log.Verbose("SecureEdgeService.Disconnect Setting disconnecting states");
                SetConfigConnectionState(ISecureEdgeService.ConnectionState.Disconnecting, silent);
                try
                {
                    var replyMsg = await SendMessageToServiceAndGetReply(RequestMessageOperation.Disconnect);
                    Log.Information($"Service sent {replyMsg} status message when attempting to disconnect");
                    // Uses the same reply mapping as Connect, so only the reply "Connected" gives
                    // Success here, which then sets the state to Disconnected.
                    result = resultFromServiceStatusString(replyMsg);
                }
                catch(Exception e)
                {
                    Log.Error($"Unknown exception on disconnect {e.Message}");
                    result = ISecureEdgeService.Result.UnknownFailure;
                }
                var connectionState = result == ISecureEdgeService.Result.Success ? ISecureEdgeService.ConnectionState.Disconnected : ISecureEdgeService.ConnectionState.Connected;
                Log.Verbose($"SecureEdgeService.Disconnect Finalizing connecting state: {connectionState}");
                SetConfigConnectionState(connectionState, silent, disconnectResult: result);
            }
            else
            {
                SetConfigConnectionState(connectionState, silent, disconnectResult: result);
            }
            Log.Verbose("SecureEdgeService.Disconnect End");
            return result;
        }

        /// <summary>
        /// Sends the current config to the local service for a running tunnel. It uses the
        /// disconnect validation rules, so it fails when the state is Disconnected or in
        /// transition. On the path that sends the message, it leaves the connection state alone;
        /// ProcessConfigDto sets the state from the result.
        /// </summary>
        public async Task<ISecureEdgeService.Result> Update(bool silent = false)
        {
            Log.Verbose("SecureEdgeService.Update Begin");

            var result = ValidateConfigStateForOperation(isConnecting: false);
            if (result == ISecureEdgeService.Result.Success)
            {
                Log.Verbose("SecureEdgeService.Update Setting update states");
                try
                {
                    var replyMsg = await SendMessageToServiceAndGetReply(RequestMessageOperation.Update);
                    Log.Information($"Service sent {replyMsg} status message when attempting to update");
                    result = resultFromServiceStatusString(replyMsg);
                }
                catch(Exception e)
                {
                    Log.Error($"Unknown exception on update {e.Message}");
                    result = ISecureEdgeService.Result.UnknownFailure;
                }
            }
            else
            {
                // Only the validation failure is reported through the event, and it is reported as
                // a disconnect result.
                SetConfigConnectionState(connectionState, silent, disconnectResult: result);
            }

            Log.Verbose("SecureEdgeService.Update End");

            return result;
        }

        /// <summary>
        /// Fire-and-forget: callers cannot await it, so every exception is caught here and the
        /// reply is only logged.
        /// </summary>
        public async void StartWireGuardTunnelPipe ()
        {
            try
            {
                var replyMsg = await SendMessageToServiceAndGetReply(RequestMessageOperation.StartWireGuardTunnelServicePipe);
                Log.Information($"Service sent {replyMsg} status message while attempting to start the WireGuard named pipe");
            }
            catch(Exception e)
            {
                Log.Error($"Encountered an unknown error while attempting to start or verify the WireGuard tunnel pipe {e.Message}");
            }
        }

        /// <summary>
        /// Returns the service's raw reply, or an empty string when the pipe exchange throws.
        /// </summary>
        public async Task<string> PerformLocalHealthCheck()
        {
            var messageFromServer = "";
            try
            {
                messageFromServer = await SendMessageToServiceAndGetReply(RequestMessageOperation.LocalStatisticsCheck);
            }
            catch (Exception e)
            {
                Log.Error($"Encountered an unknown error while attempting to start or verify the WireGuard tunnel pipe {e.Message}");
            }
            return messageFromServer;
        }

        /// <summary>
        /// Opens a new pipe connection for each request, waiting up to 2000 ms for the service. It
        /// writes one request with BinaryFormatter and reads one text line back. The request
        /// carries the current config and the WireGuard private key; a closed pipe with no line
        /// yields an empty string.
        /// </summary>
        private async Task<string> SendMessageToServiceAndGetReply(RequestMessageOperation operation)
        {
            // The constructor overload given only a pipe name targets a pipe on the local machine.
            using var client = new NamedPipeClientStream(ServicePipeName);

            var messageToSend = new ClientRequestMessage
            {
                MessageType = operation,
                Config = settingsService.Config,
                WireGuardPrivateKey = settingsService.WireGuardPrivateKey
            };

            // Throws if the service does not accept within the timeout; every caller catches this.
            await client.ConnectAsync(2000); // 2000ms timeout

            var bf = new BinaryFormatter();
            bf.Serialize(client, messageToSend);
            client.Flush();
            using var streamReader = new StreamReader(client);
            var replyMsgString = streamReader.ReadLine();
            return replyMsgString ?? "";
        }

        /// <summary>
        /// Any reply other than the two recognized ones, including an empty string, becomes
        /// UnknownFailure.
        /// </summary>
        private ISecureEdgeService.Result resultFromServiceStatusString(string serviceStatusString)
        {
            switch (serviceStatusString)
            {
                case "Connected":
                    return ISecureEdgeService.Result.Success;
                case "ConnectionLimitFailure":
                    return ISecureEdgeService.Result.ConnectionLimit;
                default:
                    return ISecureEdgeService.Result.UnknownFailure;
            }
        }

        /// <summary>
        /// Decides whether a connect (isConnecting true) or a disconnect or update may start. Every
        /// refusal uses the error type "internal". With no config, both directions fail. Connecting
        /// fails when the state is already Connected, disconnecting fails when it is Disconnected,
        /// and both fail while Connecting or Disconnecting.
        /// </summary>
        private ISecureEdgeService.Result ValidateConfigStateForOperation(bool isConnecting)
        {
            Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation Begin");
            Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation Validating config state before {Operation}", isConnecting ? "connecting" : "disconnecting");
            var config = settingsService.Config;
            var result = ISecureEdgeService.Result.Success;
            if (config != null)
            {
                Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation Checking {ConfigOrgCode} ({ConfigName})...", config.OrgCode, config.Name);
                if (isConnecting && connectionState == ISecureEdgeService.ConnectionState.Connected)
                {
                    Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation {ConfigOrgCode} ({ConfigName}) is already connected, invalid state", config.OrgCode, config.Name);
                    result = new ISecureEdgeService.Result("internal", $"The VPN {config.Name} is already installed");
                }
                else if (!isConnecting && connectionState == ISecureEdgeService.ConnectionState.Disconnected)
                {
                    Log.Verbose("SecureEdgeService.ValidateConfigStatsForOperation {ConfigOrgCode} ({ConfigName}) is not connected, invalid state", config.OrgCode, config.Name);
                    result = new ISecureEdgeService.Result("internal", $"The VPN {config.Name} is not installed");
                }
                else if ((connectionState == ISecureEdgeService.ConnectionState.Disconnecting || connectionState == ISecureEdgeService.ConnectionState.Connecting))
                {
                    Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation {ConfigOrgCode} ({ConfigName}) is connecting or disconnecting, invalid state", config.OrgCode, config.Name);
                    result = new ISecureEdgeService.Result("internal", $"The VPN {config.Name} is connecting or disconnecting, please wait");
                }
                else
                {
                    Log.Verbose("SecureEdgeService.ValidateConfigStateForOperation {ConfigOrgCode} ({ConfigName}) is in a valid state", config.OrgCode, config.Name);
                }
            }
            else
            {
                result = new ISecureEdgeService.Result("internal", $"No VPN configuration found");
            }
            Log.Verbose("SecureEdgeService.ValidateConfigStatesForOperation End");
            return result;
        }

        /// <summary>
        /// Changes the state and records when the tunnel came up. The event fires when the state
        /// changes or when a result is attached, so a repeat of the same state with no results does
        /// nothing.
        /// </summary>
        private void SetConfigConnectionState(ISecureEdgeService.ConnectionState state, bool silent, ISecureEdgeService.Result connectResult = null, ISecureEdgeService.Result disconnectResult = null)
        {
            if (connectionState != state)
            {
                if (state == ISecureEdgeService.ConnectionState.Connected)
                {
                    // Keeps the first connect time. Connecting and Disconnecting leave the
                    // timestamp unchanged; only Disconnected clears it.
                    if (settingsService.ConnectDateTime == null)
                    {
                        settingsService.ConnectDateTime = DateTime.Now;
                    }
                }
                else if (state == ISecureEdgeService.ConnectionState.Disconnected)
                {
                    settingsService.ConnectDateTime = null;
                }
            }

            if (connectionState != state || connectResult != null || disconnectResult != null)
            {
                connectionState = state;
                // Listeners get an empty name when there is no config.
                var name = settingsService.Config?.Name ?? "";
                ConnectionStateChanged?.Invoke(this, new ISecureEdgeService.ConnectionStateChangedArgs(silent, name, state, connectResult, disconnectResult));
            }
        }

        /// <summary>
        /// Counts clients on the license other than this device's UUID and refuses once that count
        /// reaches MaxConnections. For example, with a maximum of 3 and three connected clients,
        /// one of them this device, two others remain, so the connect is allowed; three others
        /// would hit the limit.
        /// </summary>
        private ISecureEdgeService.Result CheckConnectionLimit()
        {
            var config = currentConfigConnections[settingsService.Config.OrgCode];
            // connections made with the same device should not count against the license count
            var otherUsers = config?.CurrentlyConnectedClients?.Where(connection => connection.Uuid != settingsService.ClientUuid );

            // When the license or its client list is null, the lifted comparison is false and the
            // connect is allowed.
            if (config != null && otherUsers?.Count() >= config.MaxConnections)
            {
                return ISecureEdgeService.Result.ConnectionLimit;
            }

            return ISecureEdgeService.Result.Success;
        }

        /// <summary>
        /// Revokes the keys with a signed DELETE to client/keys, then disconnects and resets to
        /// Paired. A failed send or an ordinary error reply still logs out locally. It skips only
        /// when the server says the client is unassociated, because
        /// CheckForUnassociatedClientResult has then already reset everything. The return value
        /// says whether the local logout ran.
        /// </summary>
        public async Task<bool> PerformLogOut()
        {
            bool shouldLogOut = true;
            var response = await SendAsync(HttpMethod.Delete, "client/keys", isAuthenticated: true);
            if (response != null)
            {
                Log.Debug("Log out response content: {Response}", await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                {
                    var result = await GetResultForFailureStatusCode(response);
                    bool unassociated = await CheckForUnassociatedClientResult(result.ErrorType);
                    shouldLogOut = !unassociated;
                }
            }
            if (shouldLogOut)
            {
                // The result is ignored; this fails validation when the tunnel is already down,
                // which does not stop the reset.
                await Disconnect(false);
                settingsService.ResetClientStateToPaired();
            }
            return shouldLogOut;
        }

        /// <summary>
        /// A null code is ignored. Otherwise it drops the credentials from any earlier pairing and
        /// builds a new HTTP client whose base address includes the new code. This must run before
        /// PerformAssociate.
        /// </summary>
        public void AssociateWithOrganization(string organizationCode)
        {
            if (organizationCode != null)
            {
                Unpair();

                this.organizationCode = organizationCode;
                httpClient = new HttpClient();
                ConfigureHttpClient(httpClient);

                settingsService.OrganizationCode = organizationCode;
                settingsService.UpdateState();
            }
        }

        /// <summary>
        /// Unpairs, forgets the organization and leaves the HTTP client null, so PerformAssociate
        /// returns its invalid-state result until the client associates again.
        /// </summary>
        public void ClearOrganizationAssociation()
        {
            Unpair();

            settingsService.OrganizationCode = null;
            settingsService.UpdateState();

            organizationCode = null;
            httpClient = null;
        }

        /// <summary>
        /// Clears the pairing credentials in settings and in memory. The WireGuard key pair and the
        /// config are left untouched.
        /// </summary>
        public void Unpair()
        {
            settingsService.ClientKey = null;
            settingsService.ClientSecret = null;
            settingsService.UpdateState();

            key = null;
            secret = null;
        }

        /// <summary>
        /// For the two server errors meaning this client is no longer known, it takes the tunnel
        /// down silently and drops the organization and HTTP client. It then resets the persisted
        /// client state. Returns true only in that case.
        /// </summary>
        private async Task<bool> CheckForUnassociatedClientResult(string errorType)
        {
            bool unassociated = false;
            if (errorType == "client_not_associated" || errorType == "client_not_paired")
            {
                await Disconnect(true);

                organizationCode = null;
                httpClient = null;
                settingsService.ResetClientState();

                unassociated = true;
            }
            return unassociated;
        }

        /// <summary>
        /// Shape of an API error body; GetResultForFailureStatusCode builds the failure Result from
        /// it.
        /// </summary>
        public class ErrorResponseDTO
        {
            [JsonProperty(PropertyName = "error_type")]
            public string Type { get; set; }

            [JsonProperty(PropertyName = "error_message")]
            public string Message { get; set; }

            /// <summary>
            /// The server's error type becomes the Result's error type, which is what
            /// CheckForUnassociatedClientResult matches on.
            /// </summary>
            public ISecureEdgeService.Result ToFailureResult()
            {
                return new ISecureEdgeService.Result(Type, Message);
            }
        }

        /// <summary>
        /// Reply to client_bootstrap. Only Instance is read by PerformAssociate.
        /// </summary>
        public class AssociateResponseDTO
        {
            public class InstanceDTO
            {
                [JsonProperty(PropertyName = "client_id")]
                public string ClientId { get; set; }

                [JsonProperty(PropertyName = "connection")]
                public string Connection { get; set; }

                [JsonProperty(PropertyName = "login_domain")]
                public string Domain { get; set; }

                [JsonProperty(PropertyName = "redirect_uri")]
                public string RedirectUrl { get; set; }

                [JsonProperty(PropertyName = "name")]
                public string OrganizationName { get; set; }
            }

            [JsonProperty(PropertyName = "instance")]
            public InstanceDTO Instance { get; set; }

            [JsonProperty(PropertyName = "upgrade")]
            public UpgradeDTO Upgrade { get; set; }
        }

        /// <summary>
        /// Request body shared by pairing and re-keying: the user's access token plus the new
        /// public key.
        /// </summary>
        public class PairReKeyRequestDTO
        {
            public PairReKeyRequestDTO(string accessToken, string publicKey)
            {
                UserAuth = new UserAuthDTO { AccessToken = accessToken };
                PublicKeys = new PublicKeysDTO { WireGuard = publicKey };
            }

            public class UserAuthDTO
            {
                [JsonProperty(PropertyName = "access_token")]
                public string AccessToken { get; set; }
            }
            [JsonProperty(PropertyName = "user_auth")]
            public UserAuthDTO UserAuth { get; set; }


            public class PublicKeysDTO
            {
                [JsonProperty(PropertyName = "wireguard")]
                public string WireGuard { get; set; }
            }
            [JsonProperty(PropertyName = "public_keys")]
            public PublicKeysDTO PublicKeys { get; set; }
        }

        public class PairResponseDTO
        {
            public class AppAuthDTO
            {
                [JsonProperty(PropertyName = "client_key")]
                public string ClientKey { get; set; }

                [JsonProperty(PropertyName = "client_secret")]
                public string ClientSecret { get; set; }
            }
            [JsonProperty(PropertyName = "app_auth")]
            public AppAuthDTO AppAuth { get; set; }

            [JsonProperty(PropertyName = "status")]
            public string Status { get; set; }
        }

        /// <summary>
        /// Reply to a re-key; Status and Config go to ProcessConfigDto.
        /// </summary>
        public class ReKeyResponseDTO
        {
            [JsonProperty(PropertyName = "config")]
            public ConfigDTO Config { get; set; }

            [JsonProperty(PropertyName = "status")]
            public string Status { get; set; }
        }

        /// <summary>
        /// Check-in body: config sequence number and tunnel status, host details and the device id.
        /// </summary>
        public class CheckInRequestDTO
        {
            /// <summary>
            /// Host name and OS version are taken from the running machine on every check-in.
            /// </summary>
            public CheckInRequestDTO(int configSequenceNumber, IList<StatusDTO.ConnectionDTO> connections, string rmmDeviceUid)
            {
                Status = new StatusDTO
                {
                    ConfigSequenceNumber = configSequenceNumber,
                    Connections = connections
                };
                System = new SystemDTO
                {
                    Hostname = Environment.MachineName,
                    Os = "Windows",
                    OsVersion = Environment.OSVersion.Version.ToString()
                };
                Integrations = new IntergrationsDTO
                {
                    RMMDeviceUID = rmmDeviceUid
                };
            }

            public class StatusDTO
            {
                public class ConnectionDTO
                {
                    [JsonProperty(PropertyName = "org_code")]
                    public string OrgCode { get; set; }

                    [JsonProperty(PropertyName = "status")]
                    public string Status { get; set; }
                }
                [JsonProperty(PropertyName = "config_seq_no")]
                public int ConfigSequenceNumber { get; set; }

                [JsonProperty(PropertyName = "connections")]
                public IList<ConnectionDTO> Connections { get; set; }
            }
            [JsonProperty(PropertyName = "status")]
            public StatusDTO Status { get; set; }

            public class SystemDTO
            {
                [JsonProperty(PropertyName = "hostname")]
                public string Hostname { get; set; }

                [JsonProperty(PropertyName = "os")]
                public string Os { get; set; }

                [JsonProperty(PropertyName = "os_version")]
                public string OsVersion { get; set; }
            }
            [JsonProperty(PropertyName = "system")]
            public SystemDTO System { get; set; }

            public class IntergrationsDTO
            {
                [JsonProperty(PropertyName = "rmm_device_uid")]
                public string RMMDeviceUID { get; set; }
            }

            [JsonProperty(PropertyName = "integrations")]
            public IntergrationsDTO Integrations { get; set; }
        }

        /// <summary>
        /// Reply to a check-in. SoftClientConfigStatus decides the rejection reason when the status
        /// is pair_rejected.
        /// </summary>
        public class CheckInResponseDTO
        {
            [JsonProperty(PropertyName = "config")]
            public ConfigDTO Config { get; set; }

            [JsonProperty(PropertyName = "status")]
            public string Status { get; set; }

            [JsonProperty(PropertyName = "upgrade")]
            public UpgradeDTO Upgrade { get; set; }

            [JsonProperty(PropertyName = "soft_client_config_status")]
            public string SoftClientConfigStatus { get; set; }
        }

        public class UpgradeDTO
        {
            [JsonProperty(PropertyName = "url")]
            public string Url { get; set; }

            [JsonProperty(PropertyName = "required")]
            public bool Required { get; set; }
        }

        /// <summary>
        /// Config as sent by the API. CreateWireGuardConfig turns it into the WireGuardConfig kept
        /// in settings and sent to the local service.
        /// </summary>
        public class ConfigDTO
        {
            public class SecureEdgeConfigDTO
            {
                public class WireGuardConfigDTO
                {
                    /// <summary>
                    /// Per-VPN license data kept in currentConfigConnections for
                    /// CheckConnectionLimit.
                    /// </summary>
                    public class LicenseDTO
                    {
                        public class LicenseClientDTO
                        {
                            [JsonProperty(PropertyName = "client_uuid")]
                            public string Uuid { get; set; }

                            [JsonProperty(PropertyName = "os")]
                            public string OperatingSystem { get; set; }

                            [JsonProperty(PropertyName = "os_version")]
                            public string OperatingSystemVersion { get; set; }

                            [JsonProperty(PropertyName = "ip")]
                            public string Ip { get; set; }
                        }

                        [JsonProperty(PropertyName = "currently_connected_clients")]
                        public IList<LicenseClientDTO> CurrentlyConnectedClients { get; set; }

                        [JsonProperty(PropertyName = "max_connections")]
                        public int MaxConnections { get; set; }
                    }

                    [JsonProperty(PropertyName = "license")]
                    public LicenseDTO License { get; set; }

                    [JsonProperty(PropertyName = "name")]
                    public string Name { get; set; }

                    [JsonProperty(PropertyName = "org_code")]
                    public string OrgCode { get; set; }

                    public class WireGuardInterfaceDTO
                    {
                        [JsonProperty(PropertyName = "addresses")]
                        public IList<SubnetDTO> Addresses { get; set; }

                        [JsonProperty(PropertyName = "dns")]
                        public IList<string> DnsServers { get; set; }

                        [JsonProperty(PropertyName = "dns_search_domain")]
                        public string DnsSearchDomain { get; set; }

                        [JsonProperty(PropertyName = "mtu")]
                        public int Mtu { get; set; }
                    }
                    [JsonProperty(PropertyName = "interface")]
                    public WireGuardInterfaceDTO InterfaceDTO { get; set; }

                    public class WireGuardPeerDTO
                    {
                        /// <summary>
                        /// The server's split routes become the peer's allowed IP ranges.
                        /// </summary>
                        [JsonProperty(PropertyName = "split_routes")]
                        public IList<SubnetDTO> AllowedIps { get; set; }

                        [JsonProperty(PropertyName = "endpoint")]
                        public string EndpointIp { get; set; }

                        [JsonProperty(PropertyName = "listen_port")]
                        public int EndpointPort { get; set; }

                        [JsonProperty(PropertyName = "persistent_keepalive")]
                        public int PersistentKeepalive { get; set; }

                        [JsonProperty(PropertyName = "preshared_key")]
                        public string PresharedKey { get; set; }

                        [JsonProperty(PropertyName = "public_key")]
                        public string PublicKey { get; set; }

                        /// <summary>
                        /// Newtonsoft calls this while serializing, so the preshared key is left
                        /// out of any JSON made from this DTO, such as the config log in
                        /// ProcessConfigDto. Deserializing still fills the property.
                        /// </summary>
                        public bool ShouldSerializePresharedKey() => false;
                    }

                    [JsonProperty(PropertyName = "peers")]
                    public IList<WireGuardPeerDTO> Peers { get; set; }

                    public class SubnetDTO
                    {
                        [JsonProperty(PropertyName = "ip")]
                        public string Ip { get; set; }

                        [JsonProperty(PropertyName = "mask")]
                        public int Mask { get; set; }
                    }
                }

                [JsonProperty(PropertyName = "vpns")]
                public IList<WireGuardConfigDTO> WireGuardConfigurations { get; set; }
            }

            public class OidcInfoDTO
            {
                [JsonProperty(PropertyName = "client_id")]
                public string ClientId { get; set; }

                [JsonProperty(PropertyName = "connection")]
                public string Connection { get; set; }

                [JsonProperty(PropertyName = "login_domain")]
                public string Domain { get; set; }

                [JsonProperty(PropertyName = "redirect_uri")]
                public string RedirectUrl { get; set; }
            }

            /// <summary>
            /// Compared with the stored sequence number to decide whether a config is new.
            /// </summary>
            [JsonProperty(PropertyName = "config_seqno")]
            public int SequenceNumber { get; set; }

            /// <summary>
            /// Holds the list of VPN configs; CreateWireGuardConfig and the license map both
            /// iterate it.
            /// </summary>
            [JsonProperty(PropertyName = "teleworker")]
            public SecureEdgeConfigDTO SecureEdgeConfig { get; set; }

            [JsonProperty(PropertyName = "oidc_login")]
            public OidcInfoDTO OidcInfo { get; set; }
        }

        private void ConfigureHttpClient(HttpClient httpClient)
        {
            // GetBasePath ends in "/", so relative paths such as "client/status" resolve beneath
            // the organization path instead of replacing its last segment.
            httpClient.BaseAddress = new Uri("https://" + settingsService.ApiHost + GetBasePath());
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.Add("X-OS-Hostname", Environment.MachineName);
            httpClient.DefaultRequestHeaders.Add("X-OS-Type", "Windows");
            httpClient.DefaultRequestHeaders.Add("X-OS-Version", Environment.OSVersion.Version.ToString());
            httpClient.DefaultRequestHeaders.Add("X-Client-UUID", settingsService.ClientUuid);
            httpClient.DefaultRequestHeaders.Add("X-App-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// Turns a failed reply into a Result from its error body. A null response, an unreadable
        /// body or a body without an error type all become UnknownFailure.
        /// </summary>
        private async Task<ISecureEdgeService.Result> GetResultForFailureStatusCode(HttpResponseMessage response)
        {
            if (response != null)
            {
                try
                {
                    var content = await response.Content.ReadAsAsync<ErrorResponseDTO>();
                    if (content != null && content.Type != null)
                    {
                        return content.ToFailureResult();
                    }
                    return ISecureEdgeService.Result.UnknownFailure;
                }
                catch
                {
                    return ISecureEdgeService.Result.UnknownFailure;
                }
            }
            return ISecureEdgeService.Result.UnknownFailure;
        }

        /// <summary>
        /// Shared by the base address and the signature input, so each signature covers the
        /// organization path as well as the request path.
        /// </summary>
        private string GetBasePath()
        {
            return settingsService.BaseApiPath + organizationCode + "/";
        }

        /// <summary>
        /// Serializes the body once, and signs and sends that same JSON string, so the signature
        /// matches the bytes on the wire. The debug log gets the redacted body when one is given.
        /// An exception while sending is logged and returned as null.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync<T>(HttpMethod method, string path, T body, T redactedBody = null, bool isAuthenticated = false) where T : class
        {
            var requestMessage = new HttpRequestMessage(method, path);
            string bodyJson;
            if (body != null)
            {
                Log.Debug("Sending request with body: {@RequestBody}", redactedBody ?? body);
                bodyJson = JsonConvert.SerializeObject(body);
                requestMessage.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            }
            else
            {
                bodyJson = null;
            }

            if (isAuthenticated)
            {
                string authorizationValue = GenerateAuthorizationHeaderValue();
                // The signed input is the Authorization value, the base path, the relative path
                // and the JSON body, joined in that order.
                string signature = GenerateSignatureHeaderValue(authorizationValue, path, bodyJson);
                // Added verbatim, which skips the header parser's format checks on these custom
                // values.
                requestMessage.Headers.TryAddWithoutValidation("Authorization", authorizationValue);
                requestMessage.Headers.TryAddWithoutValidation("Signature", signature);
            }

            Log.Debug("Initiating request: {Uri}", httpClient.BaseAddress.ToString() + requestMessage.RequestUri.ToString());
            Log.Debug("Request message: {RequestMessage}", requestMessage);

            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(requestMessage);
            }
            catch (Exception e)
            {
                Log.Error(e, "Caught exception sending http request message {RequestMessage}", requestMessage);
                response = null;
            }
            return response;
        }

        /// <summary>
        /// Body-less form of the method above; the signature input has nothing after the path.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, bool isAuthenticated = false)
        {
            var requestMessage = new HttpRequestMessage(method, path);

            if (isAuthenticated)
            {
                string authorizationValue = GenerateAuthorizationHeaderValue();
                string signature = GenerateSignatureHeaderValue(authorizationValue, path);
                requestMessage.Headers.TryAddWithoutValidation("Authorization", authorizationValue);
                requestMessage.Headers.TryAddWithoutValidation("Signature", signature);
            }

            Log.Debug("Initiating request: {Uri}", httpClient.BaseAddress.ToString() + requestMessage.RequestUri.ToString());
            Log.Debug("Request message: {RequestMessage}", requestMessage);

            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(requestMessage);
            }
            catch (Exception e)
            {
                Log.Error(e, "Caught exception sending http request message {RequestMessage}", requestMessage);
                response = null;
            }
            return response;
        }

        /// <summary>
        /// Builds "key=&lt;client key&gt;,timestamp=&lt;whole Unix seconds&gt;,nonce=&lt;32 hex
        /// digits&gt;". A new GUID in "N" format supplies the nonce, so every call produces a
        /// different value. Without a key, it returns an empty string.
        /// </summary>
        private string GenerateAuthorizationHeaderValue()
        {
            string value;
            if (key != null)
            {
                TimeSpan epochTimeSpan = DateTime.UtcNow - DateTime.UnixEpoch;
                // Floor drops the fractional seconds, so the double prints as a whole number.
                double epochSeconds = Math.Floor(epochTimeSpan.TotalSeconds);
                string nonce = Guid.NewGuid().ToString("N");
                value = "key=" + key + ",timestamp=" + epochSeconds.ToString() + ",nonce=" + nonce;
            }
            else
            {
                value = string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the concatenated request data, keyed with the UTF-8 bytes of
        /// the secret, and returns the 32-byte digest as 64 lowercase hex characters. The secret
        /// must be set before this runs.
        /// </summary>
        private string GenerateSignatureHeaderValue(string authorizationValue, string path, string body = null)
        {
            string basePath = GetBasePath();
            string data = authorizationValue + basePath + path;
            if (body != null)
            {
                data += body;
            }

            var encoding = new UTF8Encoding();
            var hmac256 = new HMACSHA256(encoding.GetBytes(secret));
            byte[] dataBytes = encoding.GetBytes(data);
            byte[] hash = hmac256.ComputeHash(dataBytes);

            var stringBuilder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                // Two lowercase digits per byte, so for example byte 10 becomes "0a".
                stringBuilder.AppendFormat("{0:x2}", b);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Applies a server status and config. It records any rejection and rebuilds the license
        /// map. On "ready" it installs a newer config and updates a running tunnel. On any other
        /// status it takes down an installed config and drops it.
        /// </summary>
        private async Task ProcessConfigDto(string status, ConfigDTO configDto, string softClientConfigStatus)
        {
            Log.Information($"Config Data Transfer Object: {JsonConvert.SerializeObject(configDto, Formatting.Indented)}");

            if (status == "pair_rejected")
            {
                settingsService.IsRejected = true;
                // Only the soft-client status "Rejected" gives Safecheck; any other value,
                // including null, gives Admin.
                settingsService.RejectReason = softClientConfigStatus == "Rejected" ? ISettingsService.RejectionReason.Safecheck : ISettingsService.RejectionReason.Admin;
            }
            else
            {
                settingsService.IsRejected = false;
            }

            // Cleared for every status, so the license map holds data only after a "ready" reply.
            currentConfigConnections.Clear();
          
            if (status == "ready")
            {
                foreach (var wireGuardConfig in configDto.SecureEdgeConfig.WireGuardConfigurations)
                {
                    // If two VPNs share an org code, the later one's license wins.
                    currentConfigConnections[wireGuardConfig.OrgCode] = wireGuardConfig.License;
                }
                int currentConfigSequenceNumber = configDto.SequenceNumber;
                // With a stored config, only a higher number goes on. For example, stored 5 and
                // received 5 does nothing, while 6 is processed. With no stored config, any number
                // is taken.
                if (settingsService.Config == null || settingsService.ConfigSequenceNumber < currentConfigSequenceNumber)
                {
                    // Stored before the comparison below, so the number advances even when the
                    // policy turns out unchanged.
                    settingsService.ConfigSequenceNumber = currentConfigSequenceNumber;

                    var currentWireGuardPolicy = settingsService.Config;
                    var newWireGuardPolicy = CreateWireGuardConfig(configDto);
                    if (newWireGuardPolicy != currentWireGuardPolicy)
                    { // If the wireguard policy is identical, it's just a sequence number change, and we don't need to do anything.
                        Log.Information("Received new config, updating");
                        settingsService.Config = newWireGuardPolicy;

                        // If the new config has a different WG policy, uninstall the old tunnel and install the new tunnel.
                        if (connectionState != ISecureEdgeService.ConnectionState.Connecting)
                        {
                            ISecureEdgeService.Result updateResult = null;
                            if (currentWireGuardPolicy != null && connectionState == ISecureEdgeService.ConnectionState.Connected)
                            {
                                // The service is updated only when a tunnel was up with an earlier
                                // config.
                                updateResult = await Update();
                            }
                            // Without an update the state becomes Disconnected with no result, so
                            // the event fires only if the state actually changes. A successful
                            // update stays Connected and reports silently; a failed one reports
                            // Disconnected with the failure.
                            bool updateResultSuccess = updateResult != null && updateResult.IsSuccessful;
                            var newConnectionState = updateResultSuccess ? ISecureEdgeService.ConnectionState.Connected : ISecureEdgeService.ConnectionState.Disconnected;
                            bool silentConfigExchange = updateResultSuccess;
                            SetConfigConnectionState(newConnectionState, silentConfigExchange, connectResult: updateResult);
                        }
                    }
                    else
                    {
                        Log.Debug("Received new config sequence number with identical config, updating sequence number only");
                    }

                }
            }
            else
            {
                // Reads the installed flag of the saved config, not the in-memory connection
                // state.
                if (settingsService.Config != null && settingsService.Config.IsInstalled)
                {
                    Log.Information("No longer in configured state, uninstalling configs.");
                    await Disconnect(silent: true);
                }
                // Resetting to 0 together with the null config means the next "ready" config is
                // always accepted.
                settingsService.ConfigSequenceNumber = 0;
                settingsService.Config = null;
            }
        }

        /// <summary>
        /// Gives each VPN a unique name, writing it back into the DTO, and converts each VPN that
        /// has addresses into a WireGuardConfig. It returns only the first one built, or null when
        /// none is. For example, the names "Office", "", "Office" become "Office", "VPN Config" and
        /// "Office 2"; a third "Office" would become "Office 3".
        /// </summary>
        private WireGuardConfig CreateWireGuardConfig(ConfigDTO configDto)
        {
            // Dedupe any vpn names so we don't get duplicate names in our config manager and in our connected list
            Dictionary<string, int> vpnNameCounts = new Dictionary<string, int>();
            foreach (var wireGuardConfig in configDto.SecureEdgeConfig.WireGuardConfigurations)
            {
                string vpnName = wireGuardConfig.Name;
                if (vpnName == null || vpnName.Length == 0)
                {
                    vpnName = "VPN Config";
                    wireGuardConfig.Name = vpnName;
                }
                if (vpnNameCounts.ContainsKey(vpnName))
                {
                    int currentCount = vpnNameCounts[vpnName] + 1;
                    wireGuardConfig.Name = $"{wireGuardConfig.Name} {currentCount}";
                    vpnNameCounts[vpnName] = currentCount;
                }
                else
                {
                    vpnNameCounts[vpnName] = 1;
                }
            }

            var wireGuardConfigs = new List<WireGuardConfig>();
            foreach (var wireGuardConfig in configDto.SecureEdgeConfig.WireGuardConfigurations)
            {
                var ipAndSubnetMaskInterfaces = new List<AddressAndSubnetMask>();

                // A VPN without addresses is skipped. If every VPN is skipped, the method returns
                // null and ProcessConfigDto stores no config.
                if (wireGuardConfig.InterfaceDTO.Addresses == null)
                {
                    Log.Debug("WireGuardConfigDTO did not contain addresses. Will try again next checkin.");
                    continue;
                }
                foreach (var address in wireGuardConfig.InterfaceDTO.Addresses)
                {
                    ipAndSubnetMaskInterfaces.Add(new AddressAndSubnetMask
                    {
                        Ip = address.Ip,
                        Mask = address.Mask
                    });
                }

                var wireGuardPeers = new List<WireGuardPeer>();
                foreach (var peer in wireGuardConfig.Peers)
                {
                    var ipAndSubnetMasks = new List<AddressAndSubnetMask>();
                    foreach (var ipAndSubnetMask in peer.AllowedIps)
                    {
                        var allowedIpAddressAndSubnetMask = new AddressAndSubnetMask
                        {
                            Ip = ipAndSubnetMask.Ip,
                            Mask = ipAndSubnetMask.Mask
                        };
                        // A route already in the list, as judged by AddressAndSubnetMask's
                        // equality, is not added again.
                        if (!ipAndSubnetMasks.Contains(allowedIpAddressAndSubnetMask))
                        {
                            ipAndSubnetMasks.Add(allowedIpAddressAndSubnetMask);
                        }
                    }
                    // The preshared key is copied here even though the DTO leaves it out when
                    // serialized.
                    var wireGuardPeer = new WireGuardPeer
                    {
                        AllowedIps = ipAndSubnetMasks,
                        Endpoint = new Endpoint
                        {
                            Ip = peer.EndpointIp,
                            Port = peer.EndpointPort
                        },
                        PersistentKeepalive = peer.PersistentKeepalive,
                        PresharedKey = peer.PresharedKey,
                        PublicKey = peer.PublicKey
                    };
                    wireGuardPeers.Add(wireGuardPeer);
                }

                // Built as not installed; the installed flag is left for other code to set.
                var config = new WireGuardConfig
                {
                    Interface = new WireGuardInterface
                    {
                        Addresses = ipAndSubnetMaskInterfaces,
                        DnsServers = wireGuardConfig.InterfaceDTO.DnsServers,
                        DnsSearchDomain = wireGuardConfig.InterfaceDTO.DnsSearchDomain,
                        Mtu = wireGuardConfig.InterfaceDTO.Mtu
                    },
                    IsInstalled = false,
                    Name = wireGuardConfig.Name,
                    OrgCode = wireGuardConfig.OrgCode,
                    Peers = wireGuardPeers
                };
                wireGuardConfigs.Add(config);
            }

            // The config kept is the first, in server order, among the VPNs that had addresses.
            return wireGuardConfigs?.Count > 0 ? wireGuardConfigs[0] : null;
        }
    }
}
