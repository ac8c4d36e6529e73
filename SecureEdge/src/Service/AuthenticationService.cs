/*
 * Runs an OpenID Connect login in the system browser and finishes it when the redirect comes back
 * as a URI launch. Authenticate prepares an authorize request, stores its state, opens the start
 * URL, and returns a task that stays pending. OnUriLaunch, subscribed to UriLaunch, completes that
 * task with the result or an exception, or CancelAuthentication cancels it. The task source, token
 * source and stored states are shared fields, cleared together by CleanupAuthenticationState after
 * either outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using Serilog;

namespace SecureEdge.Service
{
    public class AuthenticationService : IAuthenticationService
    {
        private CancellationTokenSource cancellationTokenSource;
        private TaskCompletionSource<LoginResult> authenticationTaskSource;
        private readonly ISettingsService settingsService;

        public event EventHandler FinalizingAuthentication;

        /// <summary>
        /// Maps each request's state value to its AuthorizeState, so the redirect's state query
        /// parameter finds the data needed to process the response.
        /// </summary>
        private Dictionary<string, AuthorizeState> states = new Dictionary<string, AuthorizeState>();

        public AuthenticationService(IAppInstanceService appInstanceService,
            ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            
            appInstanceService.UriLaunch += OnUriLaunch;
        }

        public async Task<LoginResult> Authenticate()
        {
            // A repeat call while a login is pending reuses the same task and token, so all
            // callers await one result, but each call opens another browser request and adds
            // another state entry.
            if (authenticationTaskSource == null)
            {
                Log.Information("Creating authentication client");
                authenticationTaskSource = new TaskCompletionSource<LoginResult>();
                cancellationTokenSource = new CancellationTokenSource();
            }

            // Kept in a local so the awaited task stays the same even if cleanup nulls the field
            // meanwhile.
            var taskSource = authenticationTaskSource;

            try
            {
                var state = await CreateOidcClient()
                    .PrepareLoginAsync(CreateOidClientExtraOptions(), cancellationTokenSource.Token);
                states[state.State] = state;
                var process = new Process
                {
                    StartInfo = { UseShellExecute = true, FileName = state.StartUrl }
                };
                process.Start();
            }
            catch (System.OperationCanceledException)
            {
                Log.Information("Cancelling authentication");
            }

            // If CancelAuthentication ran, this task is canceled and awaiting it throws
            // TaskCanceledException to the caller.
            return await taskSource.Task;
        }

        public void CancelAuthentication()
        {
            if (authenticationTaskSource != null)
            {
                authenticationTaskSource.SetCanceled();
            }

            if (cancellationTokenSource != null)
            {
                // Cancels before disposing so any pending PrepareLoginAsync or
                // ProcessResponseAsync sees the token fire.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }

            CleanupAuthenticationState();
        }

        private OidcClient CreateOidcClient()
        {
            // Only scheme and host are set, so the authority is an https URL of the configured
            // domain with the default port and a root path.
            var uriBuilder = new UriBuilder();
            uriBuilder.Scheme = "https";
            uriBuilder.Host = settingsService.OAuthDomain;
            var options = new OidcClientOptions
            {
                Authority = uriBuilder.ToString(),
                ClientId = settingsService.OAuthClientId,

                RedirectUri = settingsService.OAuthRedirectUrl,
                Scope = "openid profile email"
            };
            return new OidcClient(options);
        }

        private Parameters CreateOidClientExtraOptions()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // The same connection parameter is sent with both the authorize request and the
            // response processing.
            parameters["connection"] = settingsService.OAuthConnection;

            return new Parameters(parameters);
        }

        private async void OnUriLaunch(object sender, UriLaunchArgs args)
        {
            // URI launches are handled only while a login is pending.
            if (authenticationTaskSource != null)
            {
                // Raised before the response is processed, so listeners learn that completion has
                // started.
                FinalizingAuthentication?.Invoke(this, null);
                var taskSource = authenticationTaskSource;
                try
                {
                    Log.Information("Processing authentication response");
                    var uri = new Uri(args.Uri);
                    string state = HttpUtility.ParseQueryString(uri.Query).Get("state");
                    // A state missing from the dictionary, such as one from an earlier attempt,
                    // throws KeyNotFoundException, which the general catch turns into a failed
                    // task.
                    var authorizeState = states[state];
                    var result = await CreateOidcClient()
                        .ProcessResponseAsync(args.Uri, authorizeState, CreateOidClientExtraOptions(),
                            cancellationTokenSource.Token);
                    // TrySet does not throw if the task was already canceled.
                    taskSource.TrySetResult(result);
                }
                catch (System.OperationCanceledException)
                {
                    Log.Information("Cancelling authentication");
                }
                catch (Exception e)
                {
                    Log.Error(e, "Authentication failed while processing response");
                    taskSource.TrySetException(e);
                }
                finally
                {
                    // Runs on success, failure and cancel, so the next Authenticate starts with
                    // fresh state.
                    CleanupAuthenticationState();
                }
            }
            else
            {
                Log.Warning("Ignoring unexpected URI launch event");
            }
        }

        private void CleanupAuthenticationState()
        {
            cancellationTokenSource = null;
            states.Clear();
            authenticationTaskSource = null;
        }
    }
}
