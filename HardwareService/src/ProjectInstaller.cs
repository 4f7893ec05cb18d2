using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace HardwareService
{
	/// <summary>
	/// RunInstaller lets the install tooling find this class. It registers the service to run as
	/// LocalSystem and to start automatically. Keep ServiceName equal to
	/// HardwareService.ServiceName.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		#region Component Designer generated code

		private IContainer components;
		private ServiceProcessInstaller hardwareServiceProcessInstaller;
		private ServiceInstaller hardwareServiceInstaller;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.hardwareServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.hardwareServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// hardwareServiceProcessInstaller
			// 
			this.hardwareServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.hardwareServiceProcessInstaller.Password = null;
			this.hardwareServiceProcessInstaller.Username = null;
			// 
			// hardwareServiceInstaller
			// 
			this.hardwareServiceInstaller.Description = "Provides control of, and access to, underlying hardware functionality of the device.";
			this.hardwareServiceInstaller.DisplayName = "Tobii Peltemex Hardware Service";
			this.hardwareServiceInstaller.ServiceName = "Tobii Peltemex Hardware Service";
			this.hardwareServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.hardwareServiceProcessInstaller,
            this.hardwareServiceInstaller});
		}

		#endregion
	}
}
