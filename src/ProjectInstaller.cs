/*
 * Marked with RunInstaller, so installer tools register the process as an automatically starting
 * service named "dorvaFen Management Service", running as LocalSystem; the name matches the
 * ServiceName set in UpdateService.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace dorvaFen.AdapterManagement.Service
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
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
		    serviceProcessInstaller1 = new ServiceProcessInstaller();
		    serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "Provides updating and support services to dorvaFen Standard Adapter";
            serviceInstaller1.DisplayName = "dorvaFen Management Service";
            serviceInstaller1.ServiceName = "dorvaFen Management Service";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] {
		    this.serviceProcessInstaller1,
		    this.serviceInstaller1});

        }

	}
}
