using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SecureEdgeShared.Model;
using Hardcodet.Wpf.TaskbarNotification;
using Ninject;
using Serilog;
using SecureEdge.Service;
using SecureEdge.UI;

namespace SecureEdge.ViewModel
{
    public class TaskbarIconViewModel : BaseViewModel
    {
        public ICommand OnLeftClickCommand { get; private set; }
        public ICommand ShowAlertWindowCommand { get; private set; }
        public ICommand ShowSetupWindowCommand { get; private set; }
        public ICommand ToggleConfigCommand { get; private set; }
        public ICommand ToggleAutoReconnectCommand { get; private set; }
        public ICommand LogOutCommand { get; private set; }
        public ICommand ExitApplicationCommand { get; private set; }

        private readonly IBaseWindow alertWindow;
        private readonly IConcentratorCheckInService concentratorCheckInService;
        private readonly IHealthCheckService healthCheckService;
        private readonly IServiceCheckInService serviceCheckInService;
        private readonly ISettingsService settingsService;
        private readonly ISystemTrayNotifier systemTrayNotifier;
        private readonly ISecureEdgeService secureEdgeService;
        private readonly IBaseWindow setupWindow;
        private readonly IUIService uiService;

        private int checkInFailureCount;

        private BitmapImage systemTrayIcon;
        private BitmapImage systemTrayIconAlert;
        private BitmapImage systemTrayIconActive;
        private BitmapImage systemTrayIconActiveAlert;

        private bool waitingForReconnectHealthCheck;

        public TaskbarIconViewModel([Named("Alert")] IBaseWindow alertWindow,
                                    IAppInstanceService appInstanceService,
                                    IConcentratorCheckInService concentratorCheckInService,
                                    IHealthCheckService healthCheckService,
                                    IServiceCheckInService serviceCheckInService,
                                    ISettingsService settingsService,
                                    [Named("Setup")] IBaseWindow setupWindow,
                                    ISystemTrayNotifier systemTrayNotifier,
                                    ISecureEdgeService secureEdgeService,
                                    IUIService uiService)
        {
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.Constructor Begin");
            // Initialize commands
            OnLeftClickCommand = new DelegateCommand(OnLeftClick);
            ShowAlertWindowCommand = new DelegateCommand(ShowAlertWindow);
            ShowSetupWindowCommand = new DelegateCommand(ShowSetupWindow);
            ToggleConfigCommand = new DelegateCommand(ToggleConfig);
            ToggleAutoReconnectCommand = new DelegateCommand(ToggleAutoReconnect);
            LogOutCommand = new LogOutCommand(systemTrayNotifier, secureEdgeService);
            ExitApplicationCommand = new ExitCommand(secureEdgeService);

            // Keep dependencies
            this.alertWindow = alertWindow;
            this.concentratorCheckInService = concentratorCheckInService;
            this.healthCheckService = healthCheckService;
            this.serviceCheckInService = serviceCheckInService;
            this.settingsService = settingsService;
            this.systemTrayNotifier = systemTrayNotifier;
            this.secureEdgeService = secureEdgeService;
            this.setupWindow = setupWindow;
            this.uiService = uiService;

            // Create the tray icon sources
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.Constructor Creating icon sources...");
            systemTrayIcon = createIconSource("pack://application:,,,/CalbeRix;component/Resources/icon_system_tray.ico");
            systemTrayIconAlert = createIconSource("pack://application:,,,/CalbeRix;component/Resources/icon_system_tray_alert.ico");
            systemTrayIconActive = createIconSource("pack://application:,,,/CalbeRix;component/Resources/icon_system_tray_active.ico");
            systemTrayIconActiveAlert = createIconSource("pack://application:,,,/CalbeRix;component/Resources/icon_system_tray_active_alert.ico");
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.Constructor Finished creating icon sources");

            // Initialize default states
            UpdateContextMenu(false);
            UpdateIconSource(false);

            // Subscribe to service events so we can react to changes
            concentratorCheckInService.CheckInPerformed += OnCheckInPerformed;
            healthCheckService.HealthCheckPerformed += OnHealthCheckPerformed;
            settingsService.StateChanged += OnStateChanged;

            // Update the context menu when a config is pulled down without
            // going through the config state machine
            settingsService.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(settingsService.AutoReconnect) ||
                    args.PropertyName == nameof(settingsService.Config))
                {
                    UpdateContextMenu();
                }
            };

            // Update the context menu, always keeping it in sync with
            // whether or not the UI is open in setup state. This is
            // necessary because we can get out of sync when closing
            // when in the approved view
            setupWindow.IsVisibleChanged += (sender, e) =>
            {
                UpdateContextMenu();
            };

            secureEdgeService.ConnectionStateChanged += OnConnectionStateChanged;

            // Update the context menu and icon based on whether the UI service has
            // any alerts to show. This depends on the order of subscriptions to the
            // uiService, so that check if the alert window should be displayed is
            // handled first, which then calls OnPropertyChanged() to notify with
            // hasAlert dependent on whether the alert window is currently being shown
            uiService.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(uiService.HasAlert))
                {
                    // Close the alert window if hasAlert becomes false
                    CheckAlertWindow();

                    // Always update these because they depend on hasAlert
                    UpdateContextMenu();
                    UpdateIconSource();
                }
                else if (e.PropertyName == nameof(uiService.HasAcknowledgedCheckInAlert))
                {
                    // Always update these because acknowledging check-in alerts
                    // will remove the alert tray item which alters the context menu.
                    UpdateContextMenu();
                    UpdateIconSource();
                }
            };

            // Perform NeedsRekey flow if we got the alert and it was acknowledged
            uiService.NeedsReKeyAcknowledged += (sender, args) =>
            {
                this.ShowSetupWindow();
            };

            // When a second or more instance of the application is launched, this event fires on the next oldest instance
            appInstanceService.AppRelaunch += OnAppRelaunch;

            // So is this one, but will also include the uri that from the edge:// uri that launched the edge.exe (if any)
            appInstanceService.UriLaunch += OnAppRelaunch;

            Log.Verbose($"{nameof(TaskbarIconViewModel)}.Constructor End");
        }

        private BitmapImage createIconSource(string uriPath)
       {
            var iconSource = new BitmapImage();
            iconSource.BeginInit();
            iconSource.UriSource = new Uri(uriPath);
            iconSource.CacheOption = BitmapCacheOption.OnLoad;
            iconSource.EndInit();
            return iconSource;
        }

        public void PerformInitialSetup()
        {
            ShowSetupWindow();

            // 1363 - if concentrator is already past pairing, since we don't have
            // the concept of a special check-in at service start, go ahead
            // and make a check-in call to see if the password has changed in
            // the background while the service was running
            if (settingsService.State > ISettingsService.ConfigurationState.Paired)
            {
                concentratorCheckInService.PerformConcentratorCheckIn();
            }
        }

        #region Event handling

        private void OnAppRelaunch(object sender, EventArgs args)
        {
            // If our setup window is visible, focus on it
            if (setupWindow.IsVisible)
            {
                setupWindow.Focus();
                setupWindow.Activate();
                return;
            }

            // if our alert window is visible, focus on it
            // since this might come in when viewing an alert
            // and the setup window is not visisble
            // This is mostly defensive because this case shouldn't
            // be possible right now
            if (alertWindow.IsVisible)
            {
                alertWindow.Focus();
                alertWindow.Activate();
            }
        }

        private void OnStateChanged(object sender, StateChangedArgs args)
        {
            if (args.NewState != args.InitialState)
            {
                if (setupWindow.IsVisible)
                {
                    setupWindow.Focus();
                    setupWindow.Activate();
                }

                if (args.InitialState == ISettingsService.ConfigurationState.Rejected &&
                    args.NewState != ISettingsService.ConfigurationState.Rejected)
                {
                    uiService.HasRejectedAlert = false;
                }

                // Setting this state causes an unassociated state, causing
                // an immediate alert to not let them get confused about what
                // happened - the concentrator will in fact get the rekey
                if (args.InitialState > ISettingsService.ConfigurationState.Unassociated &&
                    args.NewState <= ISettingsService.ConfigurationState.Unassociated)
                {
                    uiService.HasClientUnassociatedAlert = true;
                    ShowAlertWindow();
                }

                // Show a permanent rejected context menu item with an alert to select it once they
                // have gone from configured to rejected/pending
                if (args.InitialState == ISettingsService.ConfigurationState.Configured)
                {
                    if (args.NewState == ISettingsService.ConfigurationState.Rejected ||
                        args.NewState == ISettingsService.ConfigurationState.Pending)
                    {
                        uiService.HasRejectedAlert = true;
                        ShowAlertWindow();
                    }
                }

                if (args.InitialState == ISettingsService.ConfigurationState.Pending ||
                    args.InitialState == ISettingsService.ConfigurationState.Rejected)
                {
                    if (args.NewState == ISettingsService.ConfigurationState.Configured)
                    {
                        // Notify the user with a notification
                        systemTrayNotifier.ShowNotification("Approved", "You can now access your corporate resources.", BalloonIcon.Info);
                    }
                }

                // Always show it, when state is switched back this means we
                // successfully entered the other state
                ShowSetupWindow();
            }
        }

        private void OnCheckInPerformed(object sender, CheckInPerformedArgs args)
        {
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed Begin");

            if (args.Result.IsSuccessful)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed Handling successful check-in");

                // Clear HasCheckInAlert since we connected successfully
                checkInFailureCount = 0;
                uiService.HasCheckInAlert = false;

                // 1363 - check if we were formerly configured (but not unassociated),
                // and now we are paired with a different management client.
                if (args.InitialState > ISettingsService.ConfigurationState.Paired &&
                    args.NewState == ISettingsService.ConfigurationState.Paired)
                {
                    Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed Handling successful check-in");
                    uiService.HasNeedsRekeyAlert = true;
                    this.ShowAlertWindow();

                    UpdateContextMenu();
                    UpdateIconSource();
                }
            }
            else
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed Handling check-in failure");
                Log.Error("Received check-in failure {ErrorMessage} ({ErrorType})",
                    args.Result.ErrorMessage, args.Result.ErrorType);

                checkInFailureCount++;
                // Prevent showing alert right away when auto wireguard reconnect after power failure by
                // waiting for 2 failures. 1st health check fails, soon after 2nd health check fails and
                // then check-in fails to shown alert immediately. Showing an alert right away isn't a good experience.
                // Show an alert only when check-in fails 2 or more times. Any network issue at ISP/local office level
                // might fail 1st health check but next health check is most likely to succeed as issue at ISP level
                // is fixed, so no check-in has been attempted at that point.
                if (checkInFailureCount > 1)
                {
                    Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed Multiple check-in failures");
                    uiService.HasCheckInAlert = true;
                    ShowAlertWindow(false);

                    UpdateContextMenu();
                    UpdateIconSource();
                }
                else
                {
                    Log.Verbose($"{nameof(TaskbarIconViewModel)}.OnCheckInPerformed First check-in failures");
                    Log.Warning("Ignoring first check in failure {ErrorMessage} ({ErrorType})",
                        args.Result.ErrorMessage, args.Result.ErrorType);
                }
            }
            Log.Verbose($"{nameof(TaskbarIconViewModel)} OnCheckInPerformed End");
        }

        // Make async to enable awaiting Connect() and Disconnect() directly from this event.
        // Since this is called from a Timer thread, no GUI thread deadlock can occur.
        private async void OnHealthCheckPerformed(object sender, HealthCheckPerformedArgs args)
        {
            // Only do anything on a remote resource check failure
            if (args.State == HealthCheckState.RemoteHealthCheckFailure)
            {
                // Only act once the remote check has been failing for the configured threshold
                if (args.RemoteDnsFailureStartTime is DateTime firstDnsFailure &&
                    (DateTime.Now - firstDnsFailure).TotalSeconds >= settingsService.RemoteHealthCheckFailureThreshold)
                {
                    // If the health check disconnection override is on, don't disconnect if this has occurred
                    if (!settingsService.IsHealthCheckDisconnectOverrideEnabled)
                    {
                        // If auto reconnect is on, disconnect first to trigger the VPN reconnect then
                        // await for the reconnect health check to start the failure timer again
                        if (waitingForReconnectHealthCheck)
                        {
                            // The reconnect health check failed, disconnect
                            waitingForReconnectHealthCheck = false;

                            Log.Error("Remote health check failing for configured duration threshold while waiting for reconnect health check, disconnecting");

                            uiService.HasReconnectFailedAlert = true;
                            ShowAlertWindow();

                            await secureEdgeService.Disconnect(true);
                        }
                        else
                        {
                            waitingForReconnectHealthCheck = false;

                            if (this.settingsService.AutoReconnect)
                            {
                                Log.Warning("Remote health check failing for configured duration threshold, attempting to auto reconnect");

                                // Disconnect silently and then reconnect silently, since
                                // we show notification icon alerts
                                await secureEdgeService.Disconnect(true);
                                var connectRes = await secureEdgeService.Connect(true);

                                // If the connect fails, try to alert to show more information because
                                // nothing will happen from the reconnect health check (because
                                // waitingForReconnectHealthCheck is false)
                                if (connectRes == ISecureEdgeService.Result.Success)
                                {
                                    waitingForReconnectHealthCheck = true;
                                }
                                else
                                {
                                    Log.Error("Auto reconnect failed immediately, showing alert");
                                    uiService.HasDisconnectedAlert = true;
                                    ShowAlertWindow();
                                }
                            }
                            else
                            {
                                Log.Error("Remote health check failing for configured duration threshold, auto reconnect disabled, disconnecting");

                                uiService.HasDisconnectedAlert = true;
                                ShowAlertWindow();

                                await secureEdgeService.Disconnect(true);
                            }
                        }
                    }
                    else
                    {
                        Log.Error("Remote health check failing for configured duration threshold, not disconnecting due to enabled override");
                    }
                }
            }
            // Reset waiting on success
            else if (args.State == HealthCheckState.Healthy &&
                waitingForReconnectHealthCheck)
            {
                waitingForReconnectHealthCheck = false;
            }
        }

        private void OnConnectionStateChanged(object sender, ISecureEdgeService.ConnectionStateChangedArgs args)
        {
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.ConnectionStateChanged Event Begin");
            if (!args.IsSilent)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.ConnectionStateChanged Event is not silent");
                if (args.ConnectResult != null)
                {
                    var connectRes = args.ConnectResult;
                    var configName = args.ConfigName;
                    if (connectRes == ISecureEdgeService.Result.Success)
                    {
                        systemTrayNotifier.ShowNotification(
                            "VPN Enabled",
                            $"Successfully enabled VPN config {configName}.",
                            BalloonIcon.Info);
                    }
                    else
                    {
                        if (connectRes == ISecureEdgeService.Result.ConnectionLimit)
                        {
                            Log.Error("Failed to install config {ConfigName}: connection limit reached)",
                               configName);
                            uiService.HasConnectionLimitAlert = true;
                        }
                        else
                        {
                            Log.Error("Failed to install config {ConfigName}: {ErrorMessage} ({ErrorType})",
                               configName, connectRes.ErrorMessage, connectRes.ErrorType);
                            uiService.AddOtherAlert($"Unable to connect to {configName}. Please try reconnecting or contact your systems admin for additional questions. If you have additional VPNs ensure they are disabled.");
                        }
                        ShowAlertWindow(false);
                    }
                }
                else if (args.DisconnectResult != null)
                {
                    var disconnectRes = args.DisconnectResult;
                    var configName = args.ConfigName;
                    if (args.DisconnectResult == ISecureEdgeService.Result.Success)
                    {
                        systemTrayNotifier.ShowNotification(
                            "VPN Disabled",
                            $"Successfully disabled VPN config {configName}.",
                            BalloonIcon.Info);
                    }
                    else
                    {
                        Log.Error("Failed to uninstall config {ConfigName}: {ErrorMessage} ({ErrorType})",
                            configName, disconnectRes.ErrorMessage, disconnectRes.ErrorType);
                    }
                }

                UpdateContextMenu();
                UpdateIconSource();
            }
            else
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.ConnectionStateChanged Event is silent, ignoring");
            }
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.ConnectionStateChanged Event End");
        }

        #endregion Event handling

        #region Icon Source

        public BitmapImage IconSource { get; private set; }

        private void UpdateIconSource(bool notify = true)
        {
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateIconSource Begin");

            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateIconSource Setting icon");
            ISecureEdgeService.ConnectionState connectionState = secureEdgeService.GetConnectionState();

            if (connectionState == ISecureEdgeService.ConnectionState.Disconnected ||
                connectionState == ISecureEdgeService.ConnectionState.Connecting)
            {
                // If we are disconnected or currently connecting
                if (uiService.HasAlert)
                {
                    IconSource = systemTrayIconAlert;
                }
                else
                {
                    IconSource = systemTrayIcon;
                }
            }
            else
            {
                // Otherwise we are either connected or disconnecting
                if (uiService.HasAlert)
                {
                    IconSource = systemTrayIconActiveAlert;
                }
                else
                {
                    IconSource = systemTrayIconActive;
                }
            }

            if (notify)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateIconSource Notifying icon changed");
                OnPropertyChanged(nameof(IconSource));
            }

            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateIconSource End");
        }

        #endregion Icon Source

        #region Context Menu

        // See https://stackoverflow.com/a/28661525 for why we recreate this entire
        // thing instead of manipulating it in place (to avoid weird behavior like
        // connect not working after opening the context menu)
        public ContextMenu ContextMenu { get; private set; }

        private void UpdateContextMenu(bool notify = true)
        {
            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Begin");
            ContextMenu newContextMenu = new ContextMenu();

            ISettingsService.ConfigurationState state = settingsService.State;

            if (state == ISettingsService.ConfigurationState.Configured)
            {
                // Only show the connect/disconnect/auto manage/log out buttons
                // when we have a config and we are associated AND
                // logged into the concentrator
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding connection menu items for configured state");
                WireGuardConfig config = settingsService.Config;

                if (config != null)
                {
                    MenuItem toggleConnect;

                    var connectionState = secureEdgeService.GetConnectionState();
                    if (connectionState == ISecureEdgeService.ConnectionState.Connecting)
                    {
                        toggleConnect = new MenuItem
                        {
                            Header = $"{config.Name} (Connecting...)",
                            IsEnabled = false
                        };
                    }
                    else if (connectionState == ISecureEdgeService.ConnectionState.Disconnecting)
                    {
                        toggleConnect = new MenuItem
                        {
                            Header = $"{config.Name} (Disconnecting...)",
                            IsEnabled = false
                        };
                    }
                    else
                    {
                        toggleConnect = new MenuItem()
                        {
                            Header = $"{(connectionState == ISecureEdgeService.ConnectionState.Connected ? "Disconnect " : "Connect ")}{config.Name}",
                            Command = ToggleConfigCommand,
                            CommandParameter = config
                        };
                    }

                    newContextMenu.Items.Add(toggleConnect);
                    newContextMenu.Items.Add(new Separator());

                    MenuItem toggleAutoReconnect = new MenuItem
                    {
                        Header = "Auto Reconnect",
                        IsCheckable = true,
                        IsChecked = settingsService.AutoReconnect,
                        Command = ToggleAutoReconnectCommand,
                        CommandParameter = config
                    };
                    newContextMenu.Items.Add(toggleAutoReconnect);

                    newContextMenu.Items.Add(new Separator());
                }
            }

            if (uiService.HasAlert && !alertWindow.IsVisible)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding show alert menu item");
                newContextMenu.Items.Add(new MenuItem
                {
                    Header = "Show Alert...",
                    Command = ShowAlertWindowCommand
                });
            }

            // Logic we desire here
            //
            // Unassociated: Show "Setup"
            // Associated/Paired: Show "Log In..."
            // Configured/Pending/Rejected: Show "Status...", "Log Out...""
            //
            // The main thing is be less about the details of the state we are in
            // and just keep the context menu consistent with the associated state
            if (state <= ISettingsService.ConfigurationState.Unassociated)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding setup menu item for unassociated state");
                // Setup item isn't persisted, let user kick off processes or log in again
                newContextMenu.Items.Add(new MenuItem { Header = "Setup...", Command = ShowSetupWindowCommand });

            }
            else if (state <= ISettingsService.ConfigurationState.Paired)
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding log in menu item for associated/paired states");

                // Log In item isn't persisted, let user log in again
                newContextMenu.Items.Add(new MenuItem { Header = "Log In...", Command = ShowSetupWindowCommand });
            }
            else
            {
                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding status menu item for pending/rejected/configured states");

                // Persist status menu item for pending/rejected/configured
                newContextMenu.Items.Add(new MenuItem { Header = "Status...", Command = ShowSetupWindowCommand });

                Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding log out item for pending/rejected/configured states");
                newContextMenu.Items.Add(new MenuItem { Header = "Log Out", Command = LogOutCommand });
            }

            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu Adding exit menu item for pending/paired/rejected states");
            // Always add exit menu item
            var exitMenuItem = new MenuItem { Header = "Exit CalbeRix", Command = ExitApplicationCommand };

            newContextMenu.Items.Add(exitMenuItem);

            Log.Verbose($"{nameof(TaskbarIconViewModel)}.UpdateContextMenu End");

            // Now overwrite ContextMenu - the call to OnPropertyChanged will actually update the UI
            ContextMenu = newContextMenu;
            if (notify)
            {
                OnPropertyChanged(nameof(ContextMenu));
            }
        }

        #endregion Context Menu

        #region Commands

        private void OnLeftClick()
        {
            ShowSetupWindow();
            if (uiService.HasAlert)
            {
                ShowAlertWindow();
            }
        }

        private void ShowAlertWindow()
        {
            // Default is to show the alert if it hasn't been dismissed
            ShowAlertWindow(true);
        }

        private void ShowAlertWindow(bool showAcknowledged)
        {
            if (!alertWindow.IsVisible)
            {
                if ((showAcknowledged && uiService.HasAlert) || uiService.HasUnacknowledgedAlert)
                {
                    alertWindow.Show();
                    alertWindow.Focus();
                }
            }
            else
            {
                //alert window is open so focus it
                alertWindow.Focus();
            }
        }

        private void CheckAlertWindow()
        {
            //Close the alert window if it is open and !hasAlert
            if (alertWindow.IsVisible && !uiService.HasAlert)
            {
                alertWindow.Hide();
            }
            else if (uiService.HasUnacknowledgedAlert)
            {
                // If alert is not ack'd, show the alert
                ShowAlertWindow(false);
            }
        }

        private void ShowSetupWindow()
        {
            if (!setupWindow.IsVisible)
            {
                setupWindow.Show();
                setupWindow.Focus();
            }
            else
            {
                //setup window is open so focus it
                setupWindow.Focus();
            }

            // Update icon and context menu on close in case any alerts have
            // been dismissed
            UpdateIconSource();
            UpdateContextMenu();
        }

        private async void ToggleConfig(object parameter)
        {
            if (parameter is WireGuardConfig)
            {
                var connectionState = secureEdgeService.GetConnectionState();
                if (connectionState == ISecureEdgeService.ConnectionState.Connected ||
                    connectionState == ISecureEdgeService.ConnectionState.Disconnecting)
                {
                    // If we are connected, disconnect. Do not wait for this to indicate
                    // the UI is done since we will visually reflect it in the UI,
                    // and the UI is not the cause of the disconnect
                    await secureEdgeService.Disconnect(false);
                }
                else
                {
                    await secureEdgeService.Connect(false);
                }
            }
        }

        private void ToggleAutoReconnect(object parameter)
        {
            settingsService.AutoReconnect = !settingsService.AutoReconnect;

            UpdateContextMenu();
        }

        #endregion Commands
    }
}
