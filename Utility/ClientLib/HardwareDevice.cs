using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using Utility;

namespace ClientLib
{
	/// <summary>
	/// Client of the hardware service. The service's events are raised on the synchronization
	/// context of the thread that subscribed to them, such as a UI thread; a failed call or a lost
	/// connection raises OnError.
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class HardwareDevice : IHardwareServiceCallback
	{
		private IHardwareServiceContract _Channel = null;
		private readonly object _EventSync = new object();
		private Task _Events = Task.FromResult(true);
		private SynchronizationContext _EventContext = null;
		private Action<int, TemperatureAlertSeverity> _OnTemperatureAlert;
		private Action<uint> _OnButtonEvent;
		private Action<uint, bool> _OnSwitchEvent;
		private Action<Exception> _OnError;

		public event Action<int, TemperatureAlertSeverity> OnTemperatureAlert
		{
			add { _OnTemperatureAlert += value; _EventContext = SynchronizationContext.Current; }
			remove { _OnTemperatureAlert -= value; }
		}

		public event Action<uint> OnButtonEvent
		{
			add { _OnButtonEvent += value; _EventContext = SynchronizationContext.Current; }
			remove { _OnButtonEvent -= value; }
		}

		public event Action<uint, bool> OnSwitchEvent
		{
			add { _OnSwitchEvent += value; _EventContext = SynchronizationContext.Current; }
			remove { _OnSwitchEvent -= value; }
		}

		public event Action<Exception> OnError
		{
			add { _OnError += value; _EventContext = SynchronizationContext.Current; }
			remove { _OnError -= value; }
		}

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
			Raise(() => RaiseError(new CommunicationException("The connection to the hardware service was lost.")));
		}

		private void RaiseError(Exception e)
		{
			_OnError?.Invoke(e);
		}

		/// <summary>
		/// Raises the service's events in order on the subscriber's synchronization context, off the
		/// thread that delivered them: some WCF runtimes run a callback on the loop that reads the
		/// channel, so a handler's call back to the service would wait there for a reply that the
		/// loop cannot read.
		/// </summary>
		private void Raise(Action raise)
		{
			lock (_EventSync)
			{
				SynchronizationContext context = _EventContext;
				_Events = _Events.ContinueWith(previous =>
				{
					if (context != null)
					{
						context.Send(state => raise(), null);
					}
					else
					{
						raise();
					}
				});
			}
		}

		void IHardwareServiceCallback.OnTemperatureAlert(int temperature, TemperatureAlertSeverity severity)
		{
			Raise(() => _OnTemperatureAlert?.Invoke(temperature, severity));
		}

		void IHardwareServiceCallback.OnSwitchEvent(uint switchNumber, bool pressed)
		{
			Raise(() => _OnSwitchEvent?.Invoke(switchNumber, pressed));
		}

		void IHardwareServiceCallback.OnButtonEvent(uint button)
		{
			Raise(() => _OnButtonEvent?.Invoke(button));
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
			Raise(() => RaiseError(new CommunicationException("The hardware service stopped.")));
		}
	}
}
