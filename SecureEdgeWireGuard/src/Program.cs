/*
 * Writes a startup event log entry, then passes the first argument, the tunnel config path, to the
 * native tunnel entry point.
 */
using SecureEdgeWireGuard.Service;
using System.Diagnostics;

namespace SecureEdgeWireGuard
{
    class Program
    {
        static void Main(string[] args)
        {
            new EventLog { Source = "JalleRia" }.WriteEntry("Starting WireGuard service instance with argument " + args[0], EventLogEntryType.Information);
            WireGuardService.Run(args[0]);
        }
    }
}
