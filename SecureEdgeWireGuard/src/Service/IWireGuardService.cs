/*
 * Contract for installing, listing, starting and removing per-organization WireGuard tunnel
 * services.
 */
using SecureEdgeShared.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SecureEdgeWireGuard.Service
{
    public interface IWireGuardService
    {
        Task<IList<string>> GetInstalledServiceConfigOrgCodes();
        bool IsWireGuardServiceRunning(WireGuardConfig config);

        /// <summary>
        /// Failures come back as a returned Exception; null means success.
        /// </summary>
        Task<Exception> Add(WireGuardConfig config, string privateKey);
        Task<Exception> Remove(string configOrgCode);
        Task<Exception> StartIfNeeded(string configOrgCode);
    }
}
