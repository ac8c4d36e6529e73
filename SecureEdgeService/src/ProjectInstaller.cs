/*
 * Lets installer tools register the service to run as LocalSystem with automatic start, using the
 * settings made in InitializeComponent. The after-install handler is empty.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace SecureEdgeService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
