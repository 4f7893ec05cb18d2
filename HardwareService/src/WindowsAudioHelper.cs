/*
 * Finds audio render devices once, then picks an onboard-speaker device and a headphone-jack
 * device from them by name; ConfigureDevices only sees devices collected by an earlier Initialize.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;

using Utility;

namespace HardwareService
{
	class WindowsAudioHelper
	{
		private List<DeviceInformation> _AudioDeviceList = new List<DeviceInformation>();
		private bool _Initializing = false;
		private bool _Initialized = false;

		DeviceInformation _OnboardSpeakerDevice = null;
		DeviceInformation _HeadphoneJackDevice = null;

		/// <summary>
		/// Blocks until the asynchronous enumeration finishes; after one success, later calls
		/// return at once, so the list is never refreshed.
		/// </summary>
		public void Initialize()
		{
			// already initialized or initializing, so we're done here
			if (_Initialized || _Initializing)
			{
				return;
			}

			_Initializing = true;

			Task<DeviceInformationCollection> task = DeviceInformation.FindAllAsync(DeviceClass.AudioRender).AsTask();
			Task.WaitAll(task);

			_AudioDeviceList.Clear();
			foreach (DeviceInformation deviceInfo in task.Result)
			{
				_AudioDeviceList.Add(deviceInfo);
			}

			_Initialized = true;
			_Initializing = false;
		}

		public uint ConfigureDevices(string onboardSpeakerDeviceName, string headphoneJackDeviceName)
		{
			bool success1 = false;
			bool success2 = false;
			
			foreach (DeviceInformation deviceInfo in _AudioDeviceList)
			{
				// Matches by substring of the device name; if several devices match, the last one
				// in enumeration order wins, and both names must match some device for OK.
				if (deviceInfo.Name.IndexOf(onboardSpeakerDeviceName) > -1)
				{
					_OnboardSpeakerDevice = deviceInfo;
					success1 = true;
				}

				if (deviceInfo.Name.IndexOf(headphoneJackDeviceName) > -1)
				{
					_HeadphoneJackDevice = deviceInfo;
					success2 = true;
				}
			}

			if (success1 & success2)
			{
				return StatusCodes.OK;
			}

			return StatusCodes.Error_General;
		}

		public uint UseOnboardSpeakers()
		{
			// Reports OK only when ConfigureDevices has found this device.
			if (_OnboardSpeakerDevice == null)
			{
				return StatusCodes.Error_NotInitialized;
			}

			return StatusCodes.OK;
		}

		public uint UseHeadphoneJack()
		{
			if (_HeadphoneJackDevice == null)
			{
				return StatusCodes.Error_NotInitialized;
			}

			return StatusCodes.OK;
		}
	}
}
