namespace EyeSrvc
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;


    /// <summary>
    /// The installer will AID the final product through the wild and crazy world
    /// of Windows...
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        ServiceProcessInstaller serviceProcessInstaller1;
        ServiceInstaller serviceInstaller1;
        Container components;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            this.InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // this means "run me as the system"
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // provide a bithead for a service-name, and let Windows decide on the rest
            this.serviceInstaller1.DisplayName = "Northwind PocketPC service II";
            this.serviceInstaller1.ServiceName = "Northwind PockPcNET II";

            // me standard, autoboot
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // A service must get installed using the serviceprocessinstaller
            // to sit on it and park the timer...the service installer installs it
            // as a service....
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
        #endregion

        /// <summary>
        /// When you call to install the service, the base class gets to do it
        /// with the given name. As long as your installer gets references to
        /// your project file to find the paths of file,  these files will 
        /// get transfered to the target directory as 'part of the service'
        /// to do with as you please.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

    }
}
