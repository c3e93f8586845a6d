using System.ComponentModel;

namespace ReconciliationService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller rec_srvProcessInstaller;
        private System.ServiceProcess.ServiceInstaller rec_srvInstaller;
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void rec_srvProcessInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rec_srvProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.rec_srvInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // rec_srvProcessInstaller
            // 
            this.rec_srvProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.rec_srvProcessInstaller.Password = null;
            this.rec_srvProcessInstaller.Username = null;
            this.rec_srvProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler( this.rec_srvProcessInstaller_AfterInstall);
            // 
            // rec_srvInstaller
            // 
            this.rec_srvInstaller.ServiceName = "ixriRio_Reconciliation";

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.rec_srvProcessInstaller,this.rec_srvInstaller});

        }


    }
}
