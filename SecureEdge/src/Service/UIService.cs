/*
 * Keeps the alert flags and free-text alerts that the tray icon and alert window bind to, and
 * raises PropertyChanged for each change. Each flag setter goes through SetAlert, which marks the
 * alerts unacknowledged when a flag is raised and also refreshes AlertMessage and HasAlert; both
 * are rebuilt from Messages on every read. AcknowledgeAlerts clears most flags and the free-text
 * list, then raises NeedsReKeyAcknowledged if a re-key alert was among them. The rejection text
 * depends on the settings service's RejectReason at the moment it is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SecureEdge.Service
{
    public interface IUIService : INotifyPropertyChanged
    {
        event EventHandler NeedsReKeyAcknowledged;

        bool HasAlert { get; }
        bool HasUnacknowledgedAlert { get; }
        bool HasAcknowledgedCheckInAlert { get; }
        bool HasCheckInAlert { get; set; }
        bool HasRejectedAlert { get; set; }
        bool HasClientUnassociatedAlert { get; set; }
        bool HasNeedsRekeyAlert { get; set; }
        bool HasDisconnectedAlert { get; set; }
        bool HasReconnectFailedAlert { get; set; }
        bool HasConnectionLimitAlert { get; set; }
        string AlertMessage { get; }

        void AddOtherAlert(string message);
        void AcknowledgeAlerts();
    }

    /// <summary>
    /// Holds the alerts the tray icon and the alert window show. An alert stays unacknowledged until
    /// the user dismisses the alert window; the rejected alert outlives that, and the check-in alert
    /// stays set but no longer counts once acknowledged.
    /// </summary>
    public class UIService : IUIService
    {
        private readonly ISettingsService settingsService;
        private readonly List<string> otherAlerts = new List<string>();
        private bool hasCheckInAlert, hasRejectedAlert, hasClientUnassociatedAlert, hasNeedsRekeyAlert,
            hasDisconnectedAlert, hasReconnectFailedAlert, hasConnectionLimitAlert;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler NeedsReKeyAcknowledged;

        public UIService(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Set by a raised flag or an added message and cleared only by AcknowledgeAlerts; lowering
        /// a flag leaves it true.
        /// </summary>
        public bool HasUnacknowledgedAlert { get; private set; }
        public bool HasAcknowledgedCheckInAlert { get; private set; }

        public bool HasAlert => Messages().Any();

        /// <summary>
        /// Messages are separated by one blank line, so two messages A and B give A, two newlines,
        /// then B; the result is empty when there are no alerts.
        /// </summary>
        public string AlertMessage => string.Join(Environment.NewLine + Environment.NewLine, Messages());

        public bool HasCheckInAlert
        {
            get => hasCheckInAlert;
            set
            {
                // Clearing the check-in alert also drops its acknowledgement, so a later check-in
                // failure shows its message again instead of staying hidden.
                if (!value && HasAcknowledgedCheckInAlert)
                {
                    HasAcknowledgedCheckInAlert = false;
                    OnPropertyChanged(nameof(HasAcknowledgedCheckInAlert));
                }
                SetAlert(ref hasCheckInAlert, value);
            }
        }

        public bool HasRejectedAlert { get => hasRejectedAlert; set => SetAlert(ref hasRejectedAlert, value); }
        public bool HasClientUnassociatedAlert { get => hasClientUnassociatedAlert; set => SetAlert(ref hasClientUnassociatedAlert, value); }
        public bool HasNeedsRekeyAlert { get => hasNeedsRekeyAlert; set => SetAlert(ref hasNeedsRekeyAlert, value); }
        public bool HasDisconnectedAlert { get => hasDisconnectedAlert; set => SetAlert(ref hasDisconnectedAlert, value); }
        public bool HasReconnectFailedAlert { get => hasReconnectFailedAlert; set => SetAlert(ref hasReconnectFailedAlert, value); }
        public bool HasConnectionLimitAlert { get => hasConnectionLimitAlert; set => SetAlert(ref hasConnectionLimitAlert, value); }

        public void AddOtherAlert(string message)
        {
            otherAlerts.Add(message);
            HasUnacknowledgedAlert = true;
            // The name passed here is the method's, not a property's; listeners still receive the
            // AlertMessage and HasAlert notifications.
            OnAlertsChanged(nameof(AddOtherAlert));
        }

        public void AcknowledgeAlerts()
        {
            // Read before the next line clears it, because the event at the end depends on whether
            // this alert was set at this point.
            bool needsReKey = hasNeedsRekeyAlert;
            // Written straight to the fields, so SetAlert does not run and no per-flag
            // notifications are raised; the rejected and check-in flags are left as they are.
            hasClientUnassociatedAlert = hasNeedsRekeyAlert = hasDisconnectedAlert = hasReconnectFailedAlert = hasConnectionLimitAlert = false;
            otherAlerts.Clear();
            // A check-in alert that is still set becomes acknowledged, which hides its message
            // until the flag is cleared and set again.
            HasAcknowledgedCheckInAlert = hasCheckInAlert;
            HasUnacknowledgedAlert = false;
            OnPropertyChanged(nameof(HasAcknowledgedCheckInAlert));
            OnAlertsChanged(nameof(AcknowledgeAlerts));
            // Raised last, so handlers see the alerts already cleared and the notifications
            // already sent.
            if (needsReKey)
            {
                NeedsReKeyAcknowledged?.Invoke(this, EventArgs.Empty);
            }
        }

        private IEnumerable<string> Messages()
        {
            // Messages are yielded in a fixed order: the flags first, then the free-text messages
            // in the order they were added.
            if (hasCheckInAlert && !HasAcknowledgedCheckInAlert)
                yield return "Unable to reach your organization's Secure Edge service. Check your network connection.";
            if (hasRejectedAlert)
                yield return settingsService.RejectReason == ISettingsService.RejectionReason.Safecheck
                    ? "This device does not meet your organization's security policy, so it can't connect."
                    : "An administrator has denied this device access to your organization's VPN.";
            if (hasClientUnassociatedAlert)
                yield return "This device is no longer associated with your organization. Please set it up again.";
            if (hasNeedsRekeyAlert)
                yield return "Your organization needs this device to log in again.";
            if (hasDisconnectedAlert)
                yield return "The VPN stopped responding and was disconnected.";
            if (hasReconnectFailedAlert)
                yield return "The VPN stopped responding and could not be reconnected, so it was disconnected.";
            if (hasConnectionLimitAlert)
                yield return "The VPN has reached its license's connection limit. Please try again later.";
            foreach (var message in otherAlerts)
                yield return message;
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Raising a flag marks the alerts
        /// unacknowledged; lowering one leaves that mark alone. The caller's member name becomes
        /// the notified property, for example HasRejectedAlert.
        /// </summary>
        private void SetAlert(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            if (field != value)
            {
                field = value;
                HasUnacknowledgedAlert |= value;
                OnAlertsChanged(propertyName);
            }
        }

        private void OnAlertsChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(AlertMessage));
            OnPropertyChanged(nameof(HasAlert));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
