/*
 * Supplies the view models behind the alert window and the pages of the setup flow: entering an
 * organization code, logging in, waiting for approval, and the approved and rejected states. Each
 * page view model reads or drives the settings and service layer, and re-raises PropertyChanged
 * when the state it shows changes so bindings refresh. The log-in page authenticates first and
 * then pairs with the returned access token; the variant for a known device re-keys instead when
 * the device is already paired. Failures are shown through ErrorMessage rather than thrown.
 */
using System;
using System.Windows.Input;
using SecureEdge.Service;
using Serilog;

namespace SecureEdge.ViewModel
{
    public class AlertWindowViewModel : BaseWindowViewModel
    {
        public IUIService UIService { get; }
        public ICommand AcknowledgeCommand { get; }

        public AlertWindowViewModel(IUIService uiService)
        {
            UIService = uiService;
            // Dismissing the window is what acknowledges the alerts, and the hide request follows
            // the acknowledgement.
            AcknowledgeCommand = new DelegateCommand(() =>
            {
                uiService.AcknowledgeAlerts();
                RequestHide();
            });
        }
    }

    public class AssociateViewModel : BaseDialogViewModel
    {
        private readonly ISecureEdgeService secureEdgeService;

        public string OrganizationCode { get; set; }
        public ICommand AssociateCommand { get; }

        public AssociateViewModel(ISecureEdgeService secureEdgeService)
        {
            this.secureEdgeService = secureEdgeService;
            AssociateCommand = new DelegateCommand(async () => await Associate());
        }

        /// <summary>
        /// The code is trimmed first, so "  abc " is sent as "abc", and a blank or whitespace-only
        /// entry stops with a message before any service call.
        /// </summary>
        public async System.Threading.Tasks.Task Associate()
        {
            var organizationCode = OrganizationCode?.Trim();
            if (string.IsNullOrEmpty(organizationCode))
            {
                ErrorMessage = "Please enter your organization code.";
                return;
            }
            ErrorMessage = null;
            // The code is stored before the associate request. On failure it is cleared again,
            // leaving no association behind, and the failure's message is shown.
            secureEdgeService.AssociateWithOrganization(organizationCode);
            var result = await secureEdgeService.PerformAssociate();
            if (!result.IsSuccessful)
            {
                Log.Error("Associate failed: {ErrorMessage} ({ErrorType})", result.ErrorMessage, result.ErrorType);
                secureEdgeService.ClearOrganizationAssociation();
                ErrorMessage = result.ErrorMessage;
            }
        }
    }

    public class LogInViewModel : BaseDialogViewModel
    {
        private readonly IAuthenticationService authenticationService;
        protected readonly ISecureEdgeService secureEdgeService;
        protected readonly ISettingsService settingsService;

        public string OrganizationName => settingsService.OrganizationName;
        public ICommand LogInCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ChangeOrganizationCommand { get; }

        public LogInViewModel(IAuthenticationService authenticationService, ISecureEdgeService secureEdgeService, ISettingsService settingsService)
        {
            this.authenticationService = authenticationService;
            this.secureEdgeService = secureEdgeService;
            this.settingsService = settingsService;
            LogInCommand = new DelegateCommand(async () => await LogIn());
            CancelCommand = new DelegateCommand(() => authenticationService.CancelAuthentication());
            ChangeOrganizationCommand = new DelegateCommand(() => secureEdgeService.ClearOrganizationAssociation());
            // Only OrganizationName changes are forwarded; other settings changes are ignored
            // here.
            settingsService.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(settingsService.OrganizationName))
                    OnPropertyChanged(nameof(OrganizationName));
            };
        }

        private async System.Threading.Tasks.Task LogIn()
        {
            // Cleared at the start so that a message from an earlier attempt does not remain on
            // the page.
            ErrorMessage = null;
            try
            {
                var loginResult = await authenticationService.Authenticate();
                // An authentication error stops here and its text is shown; pairing runs only with
                // the access token of a successful result.
                if (loginResult.IsError)
                {
                    ErrorMessage = loginResult.Error;
                }
                else
                {
                    var result = await PerformPairing(loginResult.AccessToken);
                    if (!result.IsSuccessful)
                        ErrorMessage = result.ErrorMessage;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled operation ends the attempt with no error message.
                Log.Information("Log in cancelled");
            }
            catch (Exception e)
            {
                // Any other exception is logged and its message is shown on the page.
                Log.Error(e, "Log in failed");
                ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// An overridable step that runs after a successful log in; in this class it always pairs.
        /// </summary>
        protected virtual System.Threading.Tasks.Task<ISecureEdgeService.Result> PerformPairing(string accessToken)
        {
            return secureEdgeService.PerformPair(accessToken);
        }
    }

    /// <summary>
    /// Log in for a device that is already known: a paired device that has lost its keys logs in to
    /// get new ones, otherwise it pairs.
    /// </summary>
    public class AlreadyAssociatedLogInViewModel : LogInViewModel
    {
        public AlreadyAssociatedLogInViewModel(IAuthenticationService authenticationService, ISecureEdgeService secureEdgeService, ISettingsService settingsService)
            : base(authenticationService, secureEdgeService, settingsService)
        {
        }

        protected override System.Threading.Tasks.Task<ISecureEdgeService.Result> PerformPairing(string accessToken)
        {
            // A paired device re-keys with the token, and any other state falls back to pairing.
            return settingsService.State == ISettingsService.ConfigurationState.Paired
                ? secureEdgeService.PerformReKey(accessToken)
                : base.PerformPairing(accessToken);
        }
    }

    public class PendingApprovalViewModel : BaseDialogViewModel
    {
        private readonly ISettingsService settingsService;

        public string OrganizationName => settingsService.OrganizationName;

        public PendingApprovalViewModel(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }
    }

    public class ApprovedViewModel : BaseDialogViewModel
    {
        private readonly ISettingsService settingsService;
        private readonly ISecureEdgeService secureEdgeService;

        /// <summary>
        /// Null while no config is stored.
        /// </summary>
        public string ConfigName => settingsService.Config?.Name;
        public bool IsConnected => secureEdgeService.GetConnectionState() == ISecureEdgeService.ConnectionState.Connected;

        public ApprovedViewModel(ISettingsService settingsService, ISecureEdgeService secureEdgeService)
        {
            this.settingsService = settingsService;
            this.secureEdgeService = secureEdgeService;
            // Every settings change raises ConfigName's notification, whichever property changed.
            settingsService.PropertyChanged += (sender, args) => OnPropertyChanged(nameof(ConfigName));
            secureEdgeService.ConnectionStateChanged += (sender, args) => OnPropertyChanged(nameof(IsConnected));
        }
    }

    public class RejectedViewModel : BaseDialogViewModel
    {
        private readonly ISettingsService settingsService;

        public bool IsLocalPolicyRejection => settingsService.RejectReason == ISettingsService.RejectionReason.Safecheck;

        public RejectedViewModel(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            settingsService.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(settingsService.RejectReason))
                    OnPropertyChanged(nameof(IsLocalPolicyRejection));
            };
        }
    }
}
