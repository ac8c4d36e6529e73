using System;
using System.Drawing;
using Hardcodet.Wpf.TaskbarNotification;

namespace SecureEdge.UI
{
    /// <summary>
    /// A service that shows notification toasts in the taskbar - this abstarction can be mocked by the unit tests.
    ///
    /// It also provides an abstraction for stuff that depends on TaskIcon which needs to deferred
    /// </summary>
    public class SystemTrayNotifier : ISystemTrayNotifier
    {
        private readonly Lazy<TaskbarIcon> taskbarIcon;

        public SystemTrayNotifier(Lazy<TaskbarIcon> taskbarIcon)
        {
            this.taskbarIcon = taskbarIcon;
        }

        public void ShowNotification(string title, string message, Icon icon = null)
        {
            if (icon != null)
                taskbarIcon.Value.ShowBalloonTip(title, message, icon, false);
            else
                taskbarIcon.Value.ShowBalloonTip(title, message, taskbarIcon.Value.Icon, false);
        }

        public void ShowNotification(string title, string message,
            Hardcodet.Wpf.TaskbarNotification.BalloonIcon icon)
        {
            taskbarIcon.Value.ShowBalloonTip(title, message, icon);
        }
    }
}
