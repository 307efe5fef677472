/*
 * Registers the service with the installer tooling: it runs under the LocalSystem account and
 * starts automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace QuaraTix {

    /// <summary>
    /// RunInstaller(true) lets installation tools discover and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ServiceInstaller : Installer {

        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller svcInstaller;

        public ServiceInstaller() {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Component cleanup happens before the base installer releases its own resources.
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent() 
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            svcInstaller = new System.ServiceProcess.ServiceInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;
            svcInstaller.Description = "Поддержка интернет подключений приборов ЛОГИКА";
            svcInstaller.DisplayName = "Сервер Galsanor NetWire";
            svcInstaller.ServiceName = "GalsanorNetWire";
            svcInstaller.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller,this.svcInstaller});
        }
    }
}
