using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SecureEdgeService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            //
            // serviceProcessInstaller
            //
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.AfterInstall += serviceProcessInstaller1_AfterInstall;
            //
            // serviceInstaller
            //
            serviceInstaller.Description = "Management service for Obvenia Secure Edge";
            serviceInstaller.DisplayName = "JalleRia";
            serviceInstaller.ServiceName = "JalleRia";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            //
            // ProjectInstaller
            //
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }

        #endregion

        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
    }
}
