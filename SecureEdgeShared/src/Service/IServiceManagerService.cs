/*
 * Contract for listing, checking, installing, removing and starting Windows services; the
 * Task<Exception> methods return null on success and the exception on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SecureEdgeShared.Service
{
    public interface IServiceManagerService
    {
        Task<IList<string>> GetAllServiceNames();
        bool IsServiceRunning(string serviceName);
        Task<Exception> AddService(string binaryPathName, string serviceName, string displayName, string dependencies, string description);
        Task<Exception> RemoveService(string serviceName);
        Task<Exception> StartServiceIfNeeded(string serviceName);
    }
}
