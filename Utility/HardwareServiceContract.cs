using System.ServiceModel;

namespace Utility
{
	/// <summary>
	/// What the service offers its clients over WCF. A client calls Subscribe to receive the
	/// IHardwareServiceCallback events.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(IHardwareServiceCallback))]
	public interface IHardwareServiceContract
	{
		[OperationContract]
		void Subscribe();

		[OperationContract]
		int GetDeviceTemperature();

		[OperationContract]
		int GetDeviceHighTemperatureThreshold();

		[OperationContract]
		int GetDeviceCriticalTemperatureThreshold();

		[OperationContract]
		int GetDeviceShutdownTemperatureThreshold();

		[OperationContract]
		bool IsAudioJackActive();

		[OperationContract]
		uint ToggleAudioOutput(bool useOnboardSpeakers);

		[OperationContract]
		HardwareServiceSettings GetSettings();

		[OperationContract]
		void SetSettings(HardwareServiceSettings settings);

		[OperationContract]
		void SendCustomCommand(int command);
	}

	public interface IHardwareServiceCallback
	{
		[OperationContract(IsOneWay = true)]
		void OnTemperatureAlert(int temperature, TemperatureAlertSeverity severity);

		[OperationContract(IsOneWay = true)]
		void OnSwitchEvent(uint switchNumber, bool pressed);

		[OperationContract(IsOneWay = true)]
		void OnJackChangeEvent(bool isPlugged);

		[OperationContract(IsOneWay = true)]
		void OnButtonEvent(uint button);

		[OperationContract(IsOneWay = true)]
		void OnNotifyKey(int vkCode);

		/// <summary>
		/// Sent as the service stops; not every WCF runtime faults a client's channel then.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnServiceStopped();
	}

	public static class HardwareServiceEndpoint
	{
		public const string Address = "net.tcp://localhost:8733/HardwareService";

		public static NetTcpBinding CreateBinding()
		{
			return new NetTcpBinding(SecurityMode.None);
		}
	}
}
