using System;
using System.Threading.Tasks;
using IdentityModel.OidcClient;

namespace SecureEdge.Service
{
    public interface IAppInstanceService
    {
        event EventHandler AppRelaunch;
        event EventHandler<UriLaunchArgs> UriLaunch;

        bool PerformSingletonInstanceCheck();
        void SendUriValueToSingletonInstance(string uriValue);
    }

    public interface IAuthenticationService
    {
        event EventHandler FinalizingAuthentication;

        Task<LoginResult> Authenticate();
        void CancelAuthentication();
    }

    public interface IConcentratorCheckInService
    {
        event EventHandler<CheckInPerformedArgs> CheckInPerformed;

        void PerformConcentratorCheckIn();
    }

    public interface IServiceCheckInService
    {
        void PerformServiceCheckIn();
    }

    /// <summary>
    /// Ordered from no check at all to the worst failure: the health check compares states by order.
    /// </summary>
    public enum HealthCheckState
    {
        Inactive,
        Unchecked,
        Healthy,
        LocalHealthCheckFailure,
        RemoteHealthCheckFailure,
    }

    public interface IHealthCheckService
    {
        event EventHandler<HealthCheckPerformedArgs> HealthCheckPerformed;

        HealthCheckState State { get; }
    }

    public interface ITimer
    {
        event EventHandler Tick;

        TimeSpan Interval { get; set; }
        bool IsEnabled { get; }

        void Start();
        void Stop();
    }

    /// <summary>
    /// A one-shot interval on a System.Timers.Timer. Tick is raised on the thread that created the
    /// timer where that thread has a synchronization context (the UI thread), else on a pool thread.
    /// </summary>
    public class Timer : ITimer
    {
        private readonly System.Timers.Timer timer = new System.Timers.Timer { AutoReset = false };

        public event EventHandler Tick;

        public Timer()
        {
            var context = System.Threading.SynchronizationContext.Current;
            timer.Elapsed += (sender, args) =>
            {
                if (context != null)
                    context.Post(state => Tick?.Invoke(this, EventArgs.Empty), null);
                else
                    Tick?.Invoke(this, EventArgs.Empty);
            };
        }

        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(timer.Interval);
            set => timer.Interval = value.TotalMilliseconds;
        }

        public bool IsEnabled => timer.Enabled;

        public void Start() => timer.Start();

        public void Stop() => timer.Stop();
    }
}
