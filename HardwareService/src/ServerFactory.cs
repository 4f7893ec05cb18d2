/*
 * Creates the WCF server and initializes it with the owning service before handing it back.
 */
using HardwareService.WCF;

namespace HardwareService
{
	public static class ServerFactory
	{
		public static IHardwareServiceServer GetWCFServer(HardwareService hwService)
		{
			IHardwareServiceServer server = new WCFServer();
			server.Initialize(hwService);

			return server;
		}
	}
}
