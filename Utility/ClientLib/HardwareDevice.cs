using System;
using System.ServiceModel;

using Utility;

namespace ClientLib
{
	/// <summary>
	/// Client of the hardware service. Callbacks arrive on WCF's own threads; a failed call or a
	/// lost connection raises OnError.
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class HardwareDevice : IHardwareServiceCallback
	{
		private IHardwareServiceContract _Channel = null;

		public event Action<int, TemperatureAlertSeverity> OnTemperatureAlert;
		public event Action<uint> OnButtonEvent;
		public event Action<uint, bool> OnSwitchEvent;
		public event Action<Exception> OnError;

		/// <summary>
		/// Connects and subscribes; throws when the service cannot be reached.
		/// </summary>
		public void ConnectToWCF()
		{
			DuplexChannelFactory<IHardwareServiceContract> factory = new DuplexChannelFactory<IHardwareServiceContract>(
				new InstanceContext(this), HardwareServiceEndpoint.CreateBinding(), new EndpointAddress(HardwareServiceEndpoint.Address));
			IHardwareServiceContract channel = factory.CreateChannel();
			channel.Subscribe();

			((ICommunicationObject)channel).Faulted += Channel_Faulted;
			_Channel = channel;
		}

		/// <summary>
		/// Returns null, after raising OnError, when the call fails.
		/// </summary>
		public HardwareServiceSettings GetServiceSettings()
		{
			try
			{
				return _Channel.GetSettings();
			}
			catch (Exception e)
			{
				RaiseError(e);
				return null;
			}
		}

		public void SendCustomCommand(int command)
		{
			try
			{
				_Channel.SendCustomCommand(command);
			}
			catch (Exception e)
			{
				RaiseError(e);
			}
		}

		private void Channel_Faulted(object sender, EventArgs e)
		{
			RaiseError(new CommunicationException("The connection to the hardware service was lost."));
		}

		private void RaiseError(Exception e)
		{
			OnError?.Invoke(e);
		}

		void IHardwareServiceCallback.OnTemperatureAlert(int temperature, TemperatureAlertSeverity severity)
		{
			OnTemperatureAlert?.Invoke(temperature, severity);
		}

		void IHardwareServiceCallback.OnSwitchEvent(uint switchNumber, bool pressed)
		{
			OnSwitchEvent?.Invoke(switchNumber, pressed);
		}

		void IHardwareServiceCallback.OnButtonEvent(uint button)
		{
			OnButtonEvent?.Invoke(button);
		}

		void IHardwareServiceCallback.OnJackChangeEvent(bool isPlugged)
		{
		}

		void IHardwareServiceCallback.OnNotifyKey(int vkCode)
		{
		}

		/// <summary>
		/// The channel is aborted, so that later calls fail at once.
		/// </summary>
		void IHardwareServiceCallback.OnServiceStopped()
		{
			((ICommunicationObject)_Channel).Abort();
			RaiseError(new CommunicationException("The hardware service stopped."));
		}
	}
}
