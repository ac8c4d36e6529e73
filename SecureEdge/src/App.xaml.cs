/*
 * Starts the tray application: it sets up the file log, makes sure only one instance runs, then
 * registers the services, windows and timer with a Ninject kernel and gives the tray icon its view
 * model. The singleton check comes before the other bindings, because a second process leaves at
 * that point after forwarding its first argument. The tray icon field is filled before the view
 * model is resolved, because the Lazy bound to it reads the field only when it is first evaluated.
 * On exit the icon is disposed and the log is flushed.
 */
using System;
using System.IO;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Ninject;
using SecureEdge.Properties;
using SecureEdge.Service;
using SecureEdge.UI;
using SecureEdge.ViewModel;
using SecureEdgeShared.Logging;
using Serilog;

namespace SecureEdge
{
    public partial class App : Application
    {
        private IKernel kernel;
        private TaskbarIcon taskbarIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Logging is set up first so the rest of startup is recorded, and reading Current here
            // loads the settings file for the first time.
            LogConfiguration.ConfigureFileLog(Path.Combine(ISettingsService.SettingsBasePath, "Logs"), "CalbeRix.log",
                SecureEdgeSettingsProvider.Current.FileMinimumLogLevel);
            Log.Information("Starting CalbeRix");

            kernel = new StandardKernel();
            kernel.Bind<IAppInstanceService>().To<AppInstanceService>().InSingletonScope();

            // A second launch hands its edge:// URI to the first instance and exits
            var appInstanceService = kernel.Get<IAppInstanceService>();
            if (!appInstanceService.PerformSingletonInstanceCheck())
            {
                // Only the first argument is forwarded; with no arguments the second instance just
                // exits.
                if (e.Args.Length > 0)
                {
                    appInstanceService.SendUriValueToSingletonInstance(e.Args[0]);
                }
                Shutdown();
                // Shutdown does not end this method, so the return stops the second instance from
                // building the rest of the app.
                return;
            }

            kernel.Bind<ISettingsService>().To<SettingsService>().InSingletonScope();
            kernel.Bind<ISecureEdgeService>().To<SecureEdgeService>().InSingletonScope();
            kernel.Bind<IAuthenticationService>().To<AuthenticationService>().InSingletonScope();
            kernel.Bind<IConcentratorCheckInService>().To<ConcentratorCheckInService>().InSingletonScope();
            kernel.Bind<IServiceCheckInService>().To<ServiceCheckInService>().InSingletonScope();
            kernel.Bind<IHealthCheckService>().To<HealthCheckService>().InSingletonScope();
            kernel.Bind<IUIService>().To<UIService>().InSingletonScope();
            kernel.Bind<ISystemTrayNotifier>().To<SystemTrayNotifier>().InSingletonScope();
            // Not a singleton: each consumer gets its own Timer, and each Timer captures the
            // synchronization context of the thread that creates it.
            kernel.Bind<ITimer>().To<Service.Timer>();
            kernel.Bind<Lazy<TaskbarIcon>>().ToConstant(new Lazy<TaskbarIcon>(() => taskbarIcon));
            kernel.Bind<IBaseWindow>().To<AlertWindow>().InSingletonScope().Named("Alert");
            kernel.Bind<IBaseWindow>().To<SetupWindow>().InSingletonScope().Named("Setup");

            taskbarIcon = (TaskbarIcon)FindResource("TaskbarIcon");
            var taskbarIconViewModel = kernel.Get<TaskbarIconViewModel>();
            taskbarIcon.DataContext = taskbarIconViewModel;
            taskbarIconViewModel.PerformInitialSetup();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The icon is still null when startup stopped at the singleton check.
            taskbarIcon?.Dispose();
            Log.Information("Exiting CalbeRix");
            // Flushes buffered log events to the file before the process ends.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
