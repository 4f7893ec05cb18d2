using Utility;

namespace HardwareService
{
	/// <summary>
	/// The readings and actions the service offers its clients.
	/// </summary>
	public interface IHardwareIfx
	{
		int DeviceTemperature { get; }
		int DeviceHighTemperatureThreshold { get; }
		int DeviceCriticalTemperatureThreshold { get; }
		int DeviceShutdownTemperatureThreshold { get; }
		bool IsAudioJackActive { get; }
		uint ToggleAudioOutput(bool useOnboardSpeakers);
	}

	/// <summary>
	/// What a device calls on the service when the hardware changes.
	/// </summary>
	public interface IHardwareNotificationTarget
	{
		uint SendTemperatureAlert(int temperature);
		uint SendSwitchEvent(SwitchEvent switchEvent);
		uint SendJackChangeEvent(bool isPlugged);
		uint SendHardwareButtonEvent(HardwareButtonEvent buttonEvent);
	}

	public enum SwitchMode
	{
		BothArePower
	}

	/// <summary>
	/// The device layer that the service owns; it answers the readings the service offers.
	/// </summary>
	public interface IHardwareDevice : IHardwareIfx
	{
		uint Initialize(HardwareService hwService);
		uint Deinitialize();
		void Pause();
		void Resume();
		SwitchMode SwitchMode { set; }
	}

	/// <summary>
	/// A server that hands the service's events on to its clients.
	/// </summary>
	public interface IHardwareServiceServer
	{
		string Name { get; }
		void Initialize(HardwareService hwService);
		void Start();
		void Stop();
		void SendTemperatureAlert(int temperature);
		void SendSwitchEvent(SwitchEvent switchEvent);
		void SendJackChangeEvent(bool isPlugged);
		void SendHardwareButtonEvent(HardwareButtonEvent buttonEvent);
		void SendNotifyKey(int vkCode);
	}
}
