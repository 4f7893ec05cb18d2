/*
 * Runs as a Windows service that owns one hardware device object and a list of notification
 * servers. Device queries arrive through the IHardwareIfx members. Device events, plus simulated
 * events from custom service commands, are fanned out to every listed server. The constructor
 * builds the servers and the device; OnStart loads settings, configures the device and starts the
 * servers, and OnStop stops them. The _ServiceRunning flag, set only after each server has
 * started, gates the device queries. Most methods catch and log exceptions rather than letting
 * them reach the service controller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;

using Utility;
using Utility.Logging;

namespace HardwareService
{
	public class HardwareService : ServiceBase, IHardwareIfx, IHardwareNotificationTarget, IKeyInterceptTarget
	{
		/// <summary>
		/// Set true only at the end of a fully successful OnStart and false at the start of OnStop;
		/// while false, the IHardwareIfx queries return their fallback values instead of touching
		/// the device.
		/// </summary>
		private bool _ServiceRunning = false;
		/// <summary>
		/// Every event broadcast loops over this list; it stays empty if server creation failed, in
		/// which case OnStart retries InitializeServers.
		/// </summary>
		private List<IHardwareServiceServer> _Servers = new List<IHardwareServiceServer>();

		/// <summary>
		/// Master settings instance; the public Settings property hands out separate instances and
		/// writes back through CopyFrom, so this field's object itself is never replaced.
		/// </summary>
		private Utility.HardwareServiceSettings _Settings = new Utility.HardwareServiceSettings();
		/// <summary>
		/// Null until InitializeDevice succeeds and again after DeinitializeDevice, so every use
		/// checks for null first.
		/// </summary>
		private IHardwareDevice _Device = null;

		/// <summary>
		/// Closed and cleared by DeinitializeServers when set.
		/// </summary>
		public ServiceHost _WCFServiceHost = null;

		public HardwareService()
		{
			Logger.Info("HardwareService::ctor(): entered.");

			// Order matters: servers and device are created here, before OnStart, and OnStart's
			// ConfigureFromCurrentSettings does nothing unless the device already exists. An
			// exception reaching this catch skips the remaining steps, but the service object is
			// still constructed.
			try
			{
				InitializeComponent();
				InitializeServers();
				InitializeDevice();
			}
			catch (Exception e)
			{
				Logger.Fatal("HardwareService::ctor():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::ctor(): completed.");
		}

		private void InitializeServers()
		{
			Logger.Info("HardwareService::InitializeServers(): entered.");

			try
			{
				// Stops and discards any existing servers first, so calling this again does not
				// leave duplicates in _Servers.
				DeinitializeServers();

				// ServerFactory already calls Initialize on the new server before it is added
				// here.
				IHardwareServiceServer wcfServer = ServerFactory.GetWCFServer(this);

				_Servers.Add(wcfServer);
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::InitializeServers():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::InitializeServers(): completed.");
		}

		private void DeinitializeServers()
		{
			try
			{
				if (_WCFServiceHost != null)
				{
					_WCFServiceHost.Close();
					_WCFServiceHost = null;
				}

				// Each Stop has its own try, so one failing server does not keep the others from
				// being stopped or the list from being cleared.
				foreach (IHardwareServiceServer server in _Servers)
				{
					try
					{
						server.Stop();
					}
					catch (Exception ex)
					{
						Logger.Error("HardwareService::InitializeServers(): error de-initializing server '" + server.Name + "':" + ex.ToString());
					}
				}

				_Servers.Clear();
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::DeinitializeServers():" + e.ToString());
				return;
			}
		}

		private void InitializeDevice()
		{
			Logger.Info("HardwareService::InitializeDevice(): entered.");

			try
			{
				// Releases any previous device first, so at most one device object is held.
				DeinitializeDevice();

				_Device = DeviceFactory.GetGibbonDevice(this);
				if (_Device == null)
				{
					Logger.Error("HardwareService::InitializeDevice(): error initializing device.");
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::InitializeDevice():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::InitializeDevice(): completed.");
		}

		private void DeinitializeDevice()
		{
			Logger.Info("HardwareService::DeinitializeDevice(): entered.");
			try
			{
				if (_Device != null)
				{
					// A non-OK status is only logged and the reference is still dropped; if
					// Deinitialize throws, the catch below skips the null assignment and the field
					// keeps the old device until InitializeDevice overwrites it.
					uint returnStatus = _Device.Deinitialize();
					if (returnStatus != StatusCodes.OK)
					{
						Logger.Error("HardwareService::DeinitializeDevice(): error deinitializing device, code was " + returnStatus + ".");
					}

					_Device = null;
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::DeinitializeDevice():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::DeinitializeDevice(): completed.");
		}

		protected override void OnContinue()
		{
			Logger.Info("HardwareService::OnContinue(): entered.");
			base.OnContinue();
			Logger.Info("HardwareService::OnContinue(): completed.");
		}

		protected override void OnCustomCommand(int command)
		{
			DoCustomCommand(command);
		}

		protected override void OnPause()
		{
			Logger.Info("HardwareService::OnPause(): entered.");
			base.OnPause();
			Logger.Info("HardwareService::OnPause(): completed.");
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			Logger.Info("HardwareService::OnPowerEvent(): entered with status '" + powerStatus.ToString() + "'.");
			// The base result is returned unchanged; the device handling below only adds side
			// effects.
			bool returnValue = base.OnPowerEvent(powerStatus);
			if (_Device != null)
			{
				try
				{
					// Suspend pauses the device and any of the three resume statuses resumes it;
					// every other status is ignored.
					switch (powerStatus)
					{
						case PowerBroadcastStatus.Suspend:
							_Device.Pause();
							break;

						case PowerBroadcastStatus.ResumeCritical:
						case PowerBroadcastStatus.ResumeSuspend:
						case PowerBroadcastStatus.ResumeAutomatic:
							_Device.Resume();
							break;

						default:
							break;
					}
				}
				catch (Exception ex)
				{
					// Only the exception message is logged here, not the stack trace.
					Logger.Error("Error when handling power state change. Power state was " + powerStatus.ToString() + ", error was " + ex.Message);
				}
			}
			Logger.Info("HardwareService::OnPowerEvent(): completed with value " + returnValue.ToString() + ".");


			return returnValue;
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			Logger.Info("HardwareService::OnSessionChange(): entered with description '" + changeDescription.ToString() + "'.");
			base.OnSessionChange(changeDescription);
			Logger.Info("HardwareService::OnSessionChange(): completed.");
		}

		protected override void OnShutdown()
		{
			Logger.Info("HardwareService::OnShutdown(): entered.");
			base.OnShutdown();
			Logger.Info("HardwareService::OnShutdown(): completed.");
		}

		protected override void OnStart(string[] args)
		{
			Logger.Info("HardwareService::OnStart(): entered.");

			// Settings are reloaded on every start and applied to the device before any server
			// starts.
			_Settings.LoadFromConfig();
			ConfigureFromCurrentSettings();

			try
			{
				// Count is zero when the constructor's server creation failed, so creation is
				// retried here.
				if (_Servers.Count == 0)
				{
					InitializeServers();
				}

				// If a server's Start throws, the remaining servers are not started and
				// _ServiceRunning stays false, so device queries keep returning their fallbacks.
				foreach (IHardwareServiceServer server in _Servers)
				{
					server.Start();
				}

				_ServiceRunning = true;
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::OnStart():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::OnStart(): completed.");
		}

		protected override void OnStop()
		{
			Logger.Info("HardwareService::OnStop(): entered.");

			try
			{
				// Cleared before stopping servers so queries stop reaching the device even if a
				// Stop throws; the servers stay in the list, letting a later OnStart restart the
				// same objects.
				_ServiceRunning = false;

				foreach (IHardwareServiceServer server in _Servers)
				{
					server.Stop();
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::OnStop():" + e.ToString());
				return;
			}

			Logger.Info("HardwareService::OnStop(): completed.");
		}

		#region IHardwareIfx Members

		/// <summary>
		/// Here and in the three threshold getters below, -1 means no device or service not
		/// running, not a measured value.
		/// </summary>
		int IHardwareIfx.DeviceTemperature
		{
			get
			{
				if (_Device != null && _ServiceRunning)
				{
					return _Device.DeviceTemperature;
				}

				return -1;
			}
		}

		int IHardwareIfx.DeviceHighTemperatureThreshold
		{
			get
			{
				if (_Device != null && _ServiceRunning)
				{
					return _Device.DeviceHighTemperatureThreshold;
				}

				return -1;
			}
		}

		int IHardwareIfx.DeviceCriticalTemperatureThreshold
		{
			get
			{
				if (_Device != null && _ServiceRunning)
				{
					return _Device.DeviceCriticalTemperatureThreshold;
				}

				return -1;
			}
		}

		int IHardwareIfx.DeviceShutdownTemperatureThreshold
		{
			get
			{
				if (_Device != null && _ServiceRunning)
				{
					return _Device.DeviceShutdownTemperatureThreshold;
				}

				return -1;
			}
		}

		/// <summary>
		/// false here also covers the case of no device or a service that is not running.
		/// </summary>
		bool IHardwareIfx.IsAudioJackActive
		{
			get
			{
				if (_Device != null && _ServiceRunning)
				{
					return _Device.IsAudioJackActive;
				}

				return false;
			}
		}

		/// <summary>
		/// Without a device and a running service this returns Error_NotInitialized; otherwise the
		/// device's own status code passes through.
		/// </summary>
		uint IHardwareIfx.ToggleAudioOutput(bool useOnboardSpeakers)
		{
			if (_Device != null && _ServiceRunning)
			{
				return _Device.ToggleAudioOutput(useOnboardSpeakers);
			}

			return StatusCodes.Error_NotInitialized;
		}

		/// <summary>
		/// The try surrounds the whole loop, so a server that throws stops delivery to the servers
		/// after it; the result is OK even then, and even with no servers.
		/// </summary>
		public uint SendTemperatureAlert(int temperature)
		{
			try
			{
				foreach (IHardwareServiceServer server in _Servers)
				{
					server.SendTemperatureAlert(temperature);
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::SendTemperatureAlert():" + e.ToString());
			}

			return StatusCodes.OK;
		}

		/// <summary>
		/// Only switch numbers 1 and 2 are forwarded; any other number returns Error_General
		/// without reaching the servers. Like the other broadcasts, this does not check
		/// _ServiceRunning.
		/// </summary>
		public uint SendSwitchEvent(Utility.SwitchEvent switchEvent)
		{
			switch (switchEvent.SwitchNumber)
			{
				case 1:
					if (Settings.Switch1 != null) {}
					break;

				case 2:
					if (Settings.Switch2 != null) {}
					break;

				default:
					return StatusCodes.Error_General;
			}

			try
			{
				foreach (IHardwareServiceServer server in _Servers)
				{
					server.SendSwitchEvent(switchEvent);
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::SendSwitchEvent():" + e.ToString());
			}
			return StatusCodes.OK;
		}

		public uint SendJackChangeEvent(bool isPlugged)
		{
			try
			{
				foreach (IHardwareServiceServer server in _Servers)
				{
					server.SendJackChangeEvent(isPlugged);
				}
			}
			catch (Exception e)
			{
				Logger.Error("HardwareService::SendJackChangedEvent():" + e.ToString());
			}
			return StatusCodes.OK;
		}

		/// <summary>
		/// A disabled home or power button is reported OK but not forwarded; an enabled one is
		/// forwarded only when its AppSpecificAction is set, and other button types return
		/// Error_General. Each Settings read builds a new settings instance, so one event creates
		/// several.
		/// </summary>
		public uint SendHardwareButtonEvent(Utility.HardwareButtonEvent buttonEvent)
		{
			Utility.ButtonSettings buttonSettings = null;
			switch (buttonEvent.Button)
			{
				case Utility.HardwareButtonType.HardwareButtonType_HomeButton:
					if (!Settings.HomeButton.Enabled) {
						return StatusCodes.OK;
					}
					buttonSettings = Settings.HomeButton;
					break;

				case Utility.HardwareButtonType.HardwareButtonType_PowerButton:
					if (!Settings.PowerButton.Enabled) {
						return StatusCodes.OK;
					}
					buttonSettings = Settings.PowerButton;
					break;

				default:
					return StatusCodes.Error_General;
			}

			if (buttonSettings == null)
			{
				return StatusCodes.Error_General;
			}

			if (buttonSettings.AppSpecificAction)
			{
				try
				{
					foreach (IHardwareServiceServer server in _Servers)
					{
						server.SendHardwareButtonEvent(buttonEvent);
					}
				}
				catch (Exception e)
				{
					Logger.Error("HardwareService::SendHardwareButtonEvent():" + e.ToString());
				}
			}

			return StatusCodes.OK;
		}

		#endregion IHardwareIfx Members

		#region IKeyInterceptFeature Members

		/// <summary>
		/// Routes through the explicit IKeyInterceptTarget.NotifyKeyHit, which broadcasts the key
		/// code to the servers; the result is always OK.
		/// </summary>
		public uint SendNotifyKey(int vkcode)
		{
			((IKeyInterceptTarget)this).NotifyKeyHit(vkcode);

			return StatusCodes.OK;
		}
		#endregion

		/// <summary>
		/// The getter returns a new HardwareServiceSettings filled from the stored one, so editing
		/// the result changes nothing until it is assigned back; the setter copies into the stored
		/// instance, persists it with SaveToConfig and reapplies it to the device.
		/// </summary>
		public Utility.HardwareServiceSettings Settings
		{
			get
			{
				Utility.HardwareServiceSettings settings = new Utility.HardwareServiceSettings();
				settings.CopyFrom(_Settings);

				return settings;
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value", "Settings cannot be null");
				}

				_Settings.CopyFrom(value);
				_Settings.SaveToConfig();
				
				ConfigureFromCurrentSettings();
			}
		}

		private void ConfigureFromCurrentSettings()
		{
			// Does nothing before the device exists, which is why the constructor creates the
			// device before OnStart calls this.
			if (_Settings == null || _Device == null)
			{
				return;
			}

			// Sets the switch mode to BothArePower whatever the settings hold.
			_Device.SwitchMode = SwitchMode.BothArePower;
		}


		/// <summary>
		/// Handles service custom commands (also callable directly), mostly by simulating hardware
		/// events through the same broadcast methods real events use; unknown commands are only
		/// logged.
		/// </summary>
		public void DoCustomCommand(int command)
		{
			Logger.Info("HardwareService::DoCustomCommand(): entered with command " + command + ".");
			switch (command)
			{
				case (int)HardwareCommands.HARDWAREEVENT_SIM_JACK_PLUGGED:
					SendJackChangeEvent(true);
					break;

				case (int)HardwareCommands.HARDWAREEVENT_SIM_JACK_UNPLUGGED:
					SendJackChangeEvent(false);
					break;

				// Simulated alerts report the device's threshold value itself as the temperature,
				// read straight from _Device, so they are sent even while the service is stopped
				// and without the -1 fallback of the IHardwareIfx getters.
				case (int)HardwareCommands.HARDWAREEVENT_SIM_TEMP_WARN:
					if (_Device != null)
					{
						SendTemperatureAlert(_Device.DeviceHighTemperatureThreshold);
					}
					break;

				case (int)HardwareCommands.HARDWAREEVENT_SIM_TEMP_CRIT:
					if (_Device != null)
					{
						SendTemperatureAlert(_Device.DeviceCriticalTemperatureThreshold);
					}
					break;

				case 133:
					if (_Device != null)
					{
						SendTemperatureAlert(_Device.DeviceShutdownTemperatureThreshold);
					}
					break;

				case (int)HardwareCommands.HARDWAREEVENT_SIM_HOME_DOWN:
					SendHardwareButtonEvent(new Utility.HardwareButtonEvent(Utility.HardwareButtonType.HardwareButtonType_HomeButton));
					break;

				case (int)HardwareCommands.HARDWAREEVENT_SIM_POWER_DOWN:
					SendHardwareButtonEvent(new Utility.HardwareButtonEvent(Utility.HardwareButtonType.HardwareButtonType_PowerButton));
					break;

				// Sends a press and then a release of switch 1 with a 50 ms pause between,
				// blocking the calling thread for that time.
				case (int)HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW1:
					SendSwitchEvent(new Utility.SwitchEvent(1, true));
					System.Threading.Thread.Sleep(50);
					SendSwitchEvent(new Utility.SwitchEvent(1, false));
					break;

				case (int)HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW2:
					SendSwitchEvent(new Utility.SwitchEvent(2, true));
					System.Threading.Thread.Sleep(50);
					SendSwitchEvent(new Utility.SwitchEvent(2, false));
					break;

				// Same pause and resume calls as the power-event handler, but without its
				// try/catch, so a device exception propagates to the caller.
				case (int)HardwareCommands.HARDWAREEVENT_POWER_SUSPEND:
					if (_Device != null)
					{
						_Device.Pause();
					}
					break;

				case (int)HardwareCommands.HARDWAREEVENT_POWER_RESUME:
					if (_Device != null)
					{
						_Device.Resume();
					}
					break;

				default:
					break;
			}
			Logger.Info("HardwareService::DoCustomCommand(): completed.");
		}

		#region IKeyInterceptTarget Members

		public void DisableAllHooks() {
		}

		public void DisableKey(ushort vkCode)
		{
		}

		public void EnableKey(ushort vkCode)
		{
		}

		public void AddNotifyKey(ushort vkCode)
		{
		}

		public void RemoveNotifyKey(ushort vkCode)
		{
		}

		public void SendInput(ushort key)
		{
		}

		/// <summary>
		/// Null entries in the server list are skipped.
		/// </summary>
		void IKeyInterceptTarget.NotifyKeyHit(int vkCode)
		{

			foreach (IHardwareServiceServer server in _Servers)
			{
				if (server != null)
				{
					server.SendNotifyKey(vkCode);
				}
			}
		}

		#endregion

		#region Component Designer generated code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// HardwareService
			// 
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.ServiceName = "Tobii Peltemex Hardware Service";
		}

		#endregion
	}
}
