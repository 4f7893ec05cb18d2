/*
 * Hands a new HardwareService to the service dispatcher, which blocks until it stops.
 */
using System.ServiceProcess;

namespace HardwareService
{
	static class Program
	{
		static void Main()
		{
			ServiceBase.Run(new HardwareService());
		}
	}
}
