/*
 * Abstracts the alert and setup windows and the tray balloon, so services and view models can show
 * them through interfaces; the window members have the shapes a WPF Window already has.
 */
using System.Drawing;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace SecureEdge.UI
{
    public interface IBaseWindow
    {
        bool IsVisible { get; }
        event DependencyPropertyChangedEventHandler IsVisibleChanged;

        void Show();
        void Hide();
        bool Activate();
        bool Focus();
    }

    public interface ISystemTrayNotifier
    {
        void ShowNotification(string title, string message, Icon icon = null);
        void ShowNotification(string title, string message, BalloonIcon icon);
    }
}
