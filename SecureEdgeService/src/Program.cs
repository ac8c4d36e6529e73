using System.ServiceProcess;

namespace SecureEdgeService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] ServicesToRun = { new JalleRia() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
