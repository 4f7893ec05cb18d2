/*
 * Bridges the service and its WCF clients in both directions. Initialize must run first, because
 * Start and Stop read and write the service's _WCFServiceHost field. Start opens a host on this
 * one object. Stop tells subscribers the service is stopping, empties the subscriber list and
 * closes that host. The Send methods turn device events into callback calls through Broadcast,
 * while the contract members pass each client call straight on to the service.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using Utility;

namespace HardwareService.WCF
{
	/// <summary>
	/// Serves the service to WCF clients on a net.tcp endpoint at localhost and hands its events to
	/// every subscribed client. Readings and commands go through the service, so they keep its
	/// not-running answers. A client whose callback fails is dropped.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class WCFServer : IHardwareServiceServer, IHardwareServiceContract
	{
		private HardwareService _Service = null;
		/// <summary>
		/// Callback channels of subscribed clients. ConcurrencyMode.Multiple lets Subscribe and
		/// broadcasts run on several threads at once, so every access locks this list.
		/// </summary>
		private readonly List<IHardwareServiceCallback> _Subscribers = new List<IHardwareServiceCallback>();

		public string Name
		{
			get { return "WCF"; }
		}

		public void Initialize(HardwareService hwService)
		{
			_Service = hwService;
		}

		public void Start()
		{
			// Hosting this very object rather than a type is allowed only because the attribute
			// sets InstanceContextMode.Single.
			ServiceHost host = new ServiceHost(this);
			host.AddServiceEndpoint(typeof(IHardwareServiceContract), HardwareServiceEndpoint.CreateBinding(), HardwareServiceEndpoint.Address);
			host.Open();
			// The host is kept on the service so that Stop can close it; Stop skips the close when
			// it is null.
			_Service._WCFServiceHost = host;
		}

		public void Stop()
		{
			// Clients are told before the list is cleared and the host closed, since afterwards no
			// channel is left to reach them.
			Broadcast(client => client.OnServiceStopped());
			lock (_Subscribers)
			{
				_Subscribers.Clear();
			}

			if (_Service._WCFServiceHost != null)
			{
				_Service._WCFServiceHost.Close();
				_Service._WCFServiceHost = null;
			}
		}

		public void SendTemperatureAlert(int temperature)
		{
			IHardwareIfx hardware = _Service;
			// Anything below the critical threshold, even below the high one, counts as a Warning.
			// With thresholds 45/60/70, 52 gives Warning, 60 gives Critical and 75 gives Shutdown.
			TemperatureAlertSeverity severity = TemperatureAlertSeverity.Warning;
			if (temperature >= hardware.DeviceShutdownTemperatureThreshold)
			{
				severity = TemperatureAlertSeverity.Shutdown;
			}
			else if (temperature >= hardware.DeviceCriticalTemperatureThreshold)
			{
				severity = TemperatureAlertSeverity.Critical;
			}

			Broadcast(client => client.OnTemperatureAlert(temperature, severity));
		}

		public void SendSwitchEvent(SwitchEvent switchEvent)
		{
			Broadcast(client => client.OnSwitchEvent((uint)switchEvent.SwitchNumber, switchEvent.Pressed));
		}

		public void SendJackChangeEvent(bool isPlugged)
		{
			Broadcast(client => client.OnJackChangeEvent(isPlugged));
		}

		public void SendHardwareButtonEvent(HardwareButtonEvent buttonEvent)
		{
			Broadcast(client => client.OnButtonEvent((uint)buttonEvent.Button));
		}

		public void SendNotifyKey(int vkCode)
		{
			Broadcast(client => client.OnNotifyKey(vkCode));
		}

		private void Broadcast(Action<IHardwareServiceCallback> send)
		{
			lock (_Subscribers)
			{
				// The loop runs over a copy, so removing a failed client inside it does not break
				// the enumeration. Every callback is one-way, so an exception here comes from the
				// channel, not from the client's handler.
				foreach (IHardwareServiceCallback client in _Subscribers.ToArray())
				{
					try
					{
						send(client);
					}
					catch (Exception)
					{
						_Subscribers.Remove(client);
					}
				}
			}
		}

		#region IHardwareServiceContract Members

		public void Subscribe()
		{
			// The Contains check keeps a channel that is already in the list from being added
			// twice and receiving each event twice.
			IHardwareServiceCallback client = OperationContext.Current.GetCallbackChannel<IHardwareServiceCallback>();
			lock (_Subscribers)
			{
				if (!_Subscribers.Contains(client))
				{
					_Subscribers.Add(client);
				}
			}
		}

		public int GetDeviceTemperature()
		{
			return ((IHardwareIfx)_Service).DeviceTemperature;
		}

		public int GetDeviceHighTemperatureThreshold()
		{
			return ((IHardwareIfx)_Service).DeviceHighTemperatureThreshold;
		}

		public int GetDeviceCriticalTemperatureThreshold()
		{
			return ((IHardwareIfx)_Service).DeviceCriticalTemperatureThreshold;
		}

		public int GetDeviceShutdownTemperatureThreshold()
		{
			return ((IHardwareIfx)_Service).DeviceShutdownTemperatureThreshold;
		}

		public bool IsAudioJackActive()
		{
			return ((IHardwareIfx)_Service).IsAudioJackActive;
		}

		public uint ToggleAudioOutput(bool useOnboardSpeakers)
		{
			return ((IHardwareIfx)_Service).ToggleAudioOutput(useOnboardSpeakers);
		}

		public HardwareServiceSettings GetSettings()
		{
			return _Service.Settings;
		}

		public void SetSettings(HardwareServiceSettings settings)
		{
			_Service.Settings = settings;
		}

		public void SendCustomCommand(int command)
		{
			_Service.DoCustomCommand(command);
		}

		#endregion
	}
}
