// Stand-in for WinRT's Windows.Devices.Enumeration, which no net48 build here can use. It lists
// the audio render endpoints named, separated by semicolons, in the AUDIO_RENDER_ENDPOINTS
// environment variable.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
	public enum DeviceClass
	{
		AudioRender
	}

	public class DeviceInformationCollection : List<DeviceInformation>
	{
	}

	public class DeviceInformation
	{
		public string Name { get; private set; }

		public static Task<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass)
		{
			return Task.Run(() =>
			{
				DeviceInformationCollection devices = new DeviceInformationCollection();
				string names = Environment.GetEnvironmentVariable("AUDIO_RENDER_ENDPOINTS") ?? "";
				foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					devices.Add(new DeviceInformation { Name = name });
				}
				return devices;
			});
		}
	}

	public static class AsyncOperationExtensions
	{
		public static Task<T> AsTask<T>(this Task<T> operation)
		{
			return operation;
		}
	}
}
