/*
 * Service process entry point: logs its first argument, the config file path, then passes it to
 * the native CoreDNS runner.
 */
using SecureEdgeCoreDns.Service;
using System.Diagnostics;

namespace SecureEdgeCoreDns
{
    class Program
    {
        static void Main(string[] args)
        {
            new EventLog() { Source = "JalleRia" }.WriteEntry("Starting CoreDNS service instance with argument " + args[0], EventLogEntryType.Information);
            CoreDnsService.Run(args[0]);
        }
    }
}
