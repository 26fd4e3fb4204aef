namespace mideVel
{
    partial class ProjectInstaller
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.serviceProcessInstallerTrsfExecution = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerTrsfExecution = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstallerTrsfExecution
            // 
            this.serviceProcessInstallerTrsfExecution.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstallerTrsfExecution.Password = null;
            this.serviceProcessInstallerTrsfExecution.Username = null;
            // 
            // serviceInstallerTrsfExecution
            // 
            this.serviceInstallerTrsfExecution.ServiceName = "mideVel";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstallerTrsfExecution,
            this.serviceInstallerTrsfExecution});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerTrsfExecution;
        private System.ServiceProcess.ServiceInstaller serviceInstallerTrsfExecution;
    }
}
