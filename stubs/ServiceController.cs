// Stand-in for Windows' service control manager, which these machines lack (Mono's
// ServiceController throws NotImplementedException on Linux). Compiled into the tray only where the
// OS is not Windows. The hardware service counts as Running while the lock file that mono-service
// keeps for HardwareService.exe (HARDWARESERVICE_LOCK_FILE, by default
// /tmp/HardwareService.exe.lock) names a live process, else as Stopped.
using System.IO;

namespace System.ServiceProcess
{
	public class ServiceController
	{
		public ServiceController(string name)
		{
			Status = ServiceControllerStatus.Stopped;
		}

		public ServiceControllerStatus Status { get; private set; }

		public void Refresh()
		{
			string lockFile = Environment.GetEnvironmentVariable("HARDWARESERVICE_LOCK_FILE") ?? "/tmp/HardwareService.exe.lock";
			bool running = File.Exists(lockFile) && Directory.Exists("/proc/" + File.ReadAllText(lockFile).Trim());
			Status = running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
		}
	}
}
