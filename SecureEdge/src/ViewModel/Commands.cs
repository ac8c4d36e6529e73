/*
 * Holds the ICommand types that the view models and tray menu bind to: a general command that
 * wraps a delegate, and commands for logging out and exiting. Each one can always execute, so
 * their CanExecuteChanged events keep no handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using SecureEdge.Service;
using SecureEdge.UI;

namespace SecureEdge.ViewModel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        /// <summary>
        /// Wraps a parameterless action so that it ignores the command parameter.
        /// </summary>
        public DelegateCommand(Action execute) : this(parameter => execute())
        {
        }

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }

    public class LogOutCommand : ICommand
    {
        private readonly ISystemTrayNotifier notifier;
        private readonly ISecureEdgeService secureEdgeService;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public LogOutCommand(ISystemTrayNotifier notifier, ISecureEdgeService secureEdgeService)
        {
            this.notifier = notifier;
            this.secureEdgeService = secureEdgeService;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A notification is shown only when PerformLogOut returns true; a false result ends the
        /// command silently.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (await secureEdgeService.PerformLogOut())
            {
                notifier.ShowNotification("Logged Out", "You have been logged out of Secure Edge.", BalloonIcon.Info);
            }
        }
    }

    public class ExitCommand : ICommand
    {
        private readonly ISecureEdgeService secureEdgeService;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public ExitCommand(ISecureEdgeService secureEdgeService)
        {
            this.secureEdgeService = secureEdgeService;
        }

        public bool CanExecute(object parameter) => true;

        public async void Execute(object parameter)
        {
            // The tunnel runs as its own service: take it down before the app goes
            if (secureEdgeService.GetConnectionState() == ISecureEdgeService.ConnectionState.Connected)
            {
                // The disconnect is silent here, and awaiting it lets the tunnel go down before
                // Shutdown runs.
                await secureEdgeService.Disconnect(true);
            }
            Application.Current.Shutdown();
        }
    }
}
