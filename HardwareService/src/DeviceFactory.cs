/*
 * Creates the Gibbon device and initializes it with the owning service before returning it.
 */
using HardwareService.Gibbon;

namespace HardwareService
{
	public static class DeviceFactory
	{
		public static IHardwareDevice GetGibbonDevice(HardwareService hwService)
		{
			IHardwareDevice device = new GibbonDevice();
			device.Initialize(hwService);

			return device;
		}
	}
}
