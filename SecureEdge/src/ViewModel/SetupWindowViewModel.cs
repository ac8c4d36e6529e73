/*
 * Chooses which setup page and which menu options the setup window shows, based on the settings
 * service's configuration state. The constructor stores the six injected page view models and
 * creates the log-out and exit commands. It then applies the current state once, without raising a
 * page notification, and re-applies it on every real state change. A separate handler grays out
 * the menu while a connection is in transition.
 */
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using SecureEdge.Service;
using SecureEdge.UI;

namespace SecureEdge.ViewModel
{
    public class SetupWindowViewModel : BaseWindowViewModel
    {
        public BaseDialogViewModel PageViewModel { get; private set; }

        public string MenuText { get; private set; }

        public bool IsMenuEnabled { get; private set; }

        public bool ShowLogOut { get; private set; }

        public ICommand LogOutCommand { get; private set; }
        public ICommand ExitApplicationCommand { get; private set; }

        private readonly AlreadyAssociatedLogInViewModel alreadyAssociatedLogInViewModel;
        private readonly ApprovedViewModel approvedViewModel;
        private readonly AssociateViewModel associateViewModel;
        private readonly LogInViewModel logInViewModel;
        private readonly PendingApprovalViewModel pendingApprovalViewModel;
        private readonly RejectedViewModel rejectedViewModel;

        public SetupWindowViewModel(AlreadyAssociatedLogInViewModel alreadyAssociatedLogInViewModel,
                                    ApprovedViewModel approvedViewModel,
                                    AssociateViewModel associateViewModel,
                                    LogInViewModel logInViewModel,
                                    PendingApprovalViewModel pendingApprovalViewModel,
                                    RejectedViewModel rejectedViewModel,
                                    ISettingsService settingsService,
                                    ISecureEdgeService secureEdgeService,
                                    ISystemTrayNotifier systemTrayNotifier)
        {
            this.alreadyAssociatedLogInViewModel = alreadyAssociatedLogInViewModel;
            this.approvedViewModel = approvedViewModel;
            this.associateViewModel = associateViewModel;
            this.logInViewModel = logInViewModel;
            this.pendingApprovalViewModel = pendingApprovalViewModel;
            this.rejectedViewModel = rejectedViewModel;

            LogOutCommand = new LogOutCommand(systemTrayNotifier, secureEdgeService);
            ExitApplicationCommand = new ExitCommand(secureEdgeService);

            // Subscribed before the current state is read, so a change arriving after that read is
            // still applied.
            settingsService.StateChanged += (sender, args) =>
            {
                // Events that report the same state are ignored, so the page and menu are not
                // rebuilt.
                if (args.InitialState != args.NewState)
                {
                    UpdatePageViewModelForState(args.NewState);
                    UpdateMenuBindingsForState(args.NewState);
                }
            };

            ISettingsService.ConfigurationState state = settingsService.State;

            // Associate the appropriate page view model with our display
            UpdatePageViewModelForState(state, false);

            // Show a different menu for each state
            UpdateMenuBindingsForState(state);

            // Update our isMenuEnabled state so we gray out the menu
            // when we are connecting
            secureEdgeService.ConnectionStateChanged += (sender, args) =>
            {
                // Reads the state from the service rather than from the event arguments.
                ISecureEdgeService.ConnectionState connectionState = secureEdgeService.GetConnectionState();

                // The menu is enabled only in the two steady states; Connecting and Disconnecting
                // gray it out.
                IsMenuEnabled =
                    connectionState == ISecureEdgeService.ConnectionState.Disconnected ||
                    connectionState == ISecureEdgeService.ConnectionState.Connected;

                OnPropertyChanged(nameof(IsMenuEnabled));
            };

            // Starts enabled with no notification; the value is only recomputed when the first
            // ConnectionStateChanged event arrives.
            IsMenuEnabled = true;
        }

        /// <summary>
        /// The state comparisons rely on the enum's ordering. For example, any state at or below
        /// Unassociated shows the associate page. Passing notify as false sets PageViewModel
        /// without raising PropertyChanged, which is what the constructor does.
        /// </summary>
        private void UpdatePageViewModelForState(ISettingsService.ConfigurationState state, bool notify = true)
        {
            BaseDialogViewModel newPageModel;
            if (state <= ISettingsService.ConfigurationState.Unassociated)
            {
                newPageModel = associateViewModel;
            }
            else if (state == ISettingsService.ConfigurationState.Associated)
            {
                // A null PageViewModel means no page has been chosen yet, so Associated is being
                // seen at startup. A later move into Associated, such as from Configured after
                // logging out, picks the log-in page instead.
                if (PageViewModel == null)
                {
                    // This occurs on startup when PageViewModel is
                    // still uninitialized
                    newPageModel = alreadyAssociatedLogInViewModel;
                }
                else
                {
                    // If we were previously associated and log out back to guest state,
                    // set the log in view model so we can log back in right away
                    newPageModel = logInViewModel;
                }
            }
            else if (state == ISettingsService.ConfigurationState.Paired)
            {
                // The password is different than what the current management
                // client is expecting. The user needs to log in with the
                // one used to register the client
                newPageModel = alreadyAssociatedLogInViewModel;
            }
            else if (state == ISettingsService.ConfigurationState.Pending)
            {
                newPageModel = pendingApprovalViewModel;
            }
            else if (state == ISettingsService.ConfigurationState.Rejected)
            {
                newPageModel = rejectedViewModel;
            }
            else
            {
                // Otherwise show the approved view
                newPageModel = approvedViewModel;
            }

            // Compares by reference. Re-entering a state that maps to the page already shown
            // leaves PageViewModel untouched and raises no notification.
            if (newPageModel != PageViewModel)
            {
                PageViewModel = newPageModel;
                if (notify)
                {
                    OnPropertyChanged(nameof(PageViewModel));
                }
            }
        }

        /// <summary>
        /// Shows Log Out only for states ordered above Paired. In the tray menu's own comments
        /// these are Configured, Pending and Rejected. Associated and Paired hide it.
        /// </summary>
        private void UpdateMenuBindingsForState(ISettingsService.ConfigurationState state)
        {
            MenuText = "Menu";

            if (state > ISettingsService.ConfigurationState.Paired)
            {
                ShowLogOut = true;
            }
            else
            {
                ShowLogOut = false;
            }

            // Only ShowLogOut raises PropertyChanged here; MenuText is reassigned without a
            // notification.
            OnPropertyChanged(nameof(ShowLogOut));
        }
    }
}
