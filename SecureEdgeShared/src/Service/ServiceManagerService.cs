/*
 * Manages Windows services. ServiceController lists services, reads their status, and starts and
 * stops them, while P/Invoke calls into advapi32 create, describe and delete them. The native
 * calls all run inside WithServiceManager, which opens the service control manager, runs the
 * action, closes the handle, and turns any exception into a returned value. Blocking work runs in
 * Task.Run, and starting or stopping waits up to 30 seconds for the new status. AddService moves
 * on to StartServiceIfNeeded only when creation succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace SecureEdgeShared.Service
{
    /// <summary>
    /// Installs, starts, stops and removes Windows services through the service control manager.
    /// Failures are logged to the EventLog and handed back as an Exception, false or an empty list.
    /// </summary>
    public class ServiceManagerService : IServiceManagerService
    {
        /// <summary>
        /// Win32 values for the access rights, service type, start type, error control and info
        /// level used below.
        /// </summary>
        private const uint ScManagerAllAccess = 0xF003F;
        private const uint ServiceAllAccess = 0xF01FF;
        private const uint ServiceWin32OwnProcess = 0x10;
        private const uint ServiceAutoStart = 0x2;
        private const uint ServiceErrorNormal = 0x1;
        private const uint ServiceConfigDescription = 1;

        private readonly EventLog eventLog;

        /// <summary>
        /// Laid out to match the Win32 SERVICE_DESCRIPTION structure, whose one member is the
        /// description string passed to ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceDescription
        {
            public string lpDescription;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read each call's error code after a failed
        /// call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, uint desiredAccess,
            uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId,
            string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        public ServiceManagerService(EventLog eventLog)
        {
            this.eventLog = eventLog;
        }

        /// <summary>
        /// Runs on a pool thread. On failure the error is logged and an empty list is returned, so
        /// an empty result can mean either no services or a failure.
        /// </summary>
        public async Task<IList<string>> GetAllServiceNames()
        {
            return await Task.Run<IList<string>>(() =>
            {
                try
                {
                    return ServiceController.GetServices().Select(service => service.ServiceName).ToList();
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry("Unable to list the installed services: " + e.Message, EventLogEntryType.Error);
                    return new List<string>();
                }
            });
        }

        /// <summary>
        /// Any failure, such as a service that is not installed, is logged as a warning and
        /// reported as not running.
        /// </summary>
        public bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry($"Unable to read the status of service {serviceName}: {e.Message}", EventLogEntryType.Warning);
                return false;
            }
        }

        public async Task<Exception> AddService(string binaryPathName, string serviceName, string displayName, string dependencies, string description)
        {
            Exception error = await Task.Run(() => WithServiceManager(scManager =>
            {
                eventLog.WriteEntry($"Creating service {serviceName}: {binaryPathName}");
                // The service runs in its own process, starts automatically and uses normal error
                // control, and with a null account name it runs as LocalSystem. Dependencies gets
                // an extra terminator because the API expects a double-terminated list; a null
                // value becomes "\0", which marshals as an empty list.
                var service = CreateService(scManager, serviceName, displayName, ServiceAllAccess, ServiceWin32OwnProcess,
                    ServiceAutoStart, ServiceErrorNormal, binaryPathName, null, IntPtr.Zero, dependencies + "\0", null, null);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    var serviceDescription = new ServiceDescription { lpDescription = description };
                    if (!ChangeServiceConfig2(service, ServiceConfigDescription, ref serviceDescription))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The handle is closed even when setting the description fails; in that case
                    // the created service remains, and the error is returned without a start
                    // attempt.
                    CloseServiceHandle(service);
                }
            }));
            // A start is tried only when creation and description succeeded; for example, a name
            // already in use makes CreateService fail, and that Win32Exception is returned
            // instead.
            return error ?? await StartServiceIfNeeded(serviceName);
        }

        public async Task<Exception> RemoveService(string serviceName)
        {
            return await Task.Run(() => WithServiceManager(scManager =>
            {
                // The service is stopped first, with a wait of up to 30 seconds. If it does not
                // stop in time, WaitForStatus throws, the deletion is skipped and the error is
                // returned.
                using (var serviceController = new ServiceController(serviceName))
                {
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                eventLog.WriteEntry($"Deleting service {serviceName}");
                var service = OpenService(scManager, serviceName, ServiceAllAccess);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    // DeleteService marks the service for deletion; Windows removes it once its
                    // open handles are closed.
                    if (!DeleteService(service))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }));
        }

        public async Task<Exception> StartServiceIfNeeded(string serviceName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var serviceController = new ServiceController(serviceName))
                    {
                        // A service that is already running needs nothing, and null is returned
                        // without an event log entry.
                        if (serviceController.Status != ServiceControllerStatus.Running)
                        {
                            eventLog.WriteEntry($"Starting service {serviceName}");
                            serviceController.Start();
                            // A service that is not running within 30 seconds makes WaitForStatus
                            // throw, and that exception is logged and returned.
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                    return null;
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry($"Unable to start service {serviceName}: {e.Message}", EventLogEntryType.Error);
                    return e;
                }
            });
        }

        /// <summary>
        /// Opens the service control manager with full access, runs the action with its handle, and
        /// closes the handle whether the action succeeds or throws. Any exception, from opening or
        /// from the action, is logged to the event log and returned; null means success.
        /// </summary>
        private Exception WithServiceManager(Action<IntPtr> action)
        {
            try
            {
                var scManager = OpenSCManager(null, null, ScManagerAllAccess);
                if (scManager == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    action(scManager);
                }
                finally
                {
                    CloseServiceHandle(scManager);
                }
                return null;
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("Service control manager request failed: " + e.Message, EventLogEntryType.Error);
                return e;
            }
        }
    }
}
