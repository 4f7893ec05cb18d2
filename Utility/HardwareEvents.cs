namespace Utility
{
	/// <summary>
	/// Numbered as the tray's SendHardwareButtonEvent documents them.
	/// </summary>
	public enum HardwareButtonType
	{
		HardwareButtonType_PowerButton = 1,
		HardwareButtonType_HomeButton = 2
	}

	public enum TemperatureAlertSeverity
	{
		Warning,
		Critical,
		Shutdown
	}

	/// <summary>
	/// The service's custom-command numbers, as HardwareService.DoCustomCommand handles them.
	/// </summary>
	public enum HardwareCommands
	{
		HARDWAREEVENT_SIM_JACK_PLUGGED = 129,
		HARDWAREEVENT_SIM_JACK_UNPLUGGED = 130,
		HARDWAREEVENT_SIM_TEMP_WARN = 131,
		HARDWAREEVENT_SIM_TEMP_CRIT = 132,
		HARDWAREEVENT_SIM_HOME_DOWN = 134,
		HARDWAREEVENT_SIM_POWER_DOWN = 135,
		HARDWAREEVENT_SIM_SWITCH_SW1 = 136,
		HARDWAREEVENT_SIM_SWITCH_SW2 = 137,
		HARDWAREEVENT_POWER_SUSPEND = 138,
		HARDWAREEVENT_POWER_RESUME = 139,
		HARDWAREEVENT_HOME_DOWN = HARDWAREEVENT_SIM_HOME_DOWN,
		HARDWAREEVENT_POWER_DOWN = HARDWAREEVENT_SIM_POWER_DOWN
	}

	public class SwitchEvent
	{
		public SwitchEvent(int switchNumber, bool pressed)
		{
			SwitchNumber = switchNumber;
			Pressed = pressed;
		}

		public int SwitchNumber { get; private set; }
		public bool Pressed { get; private set; }
	}

	public class HardwareButtonEvent
	{
		public HardwareButtonEvent(HardwareButtonType button)
		{
			Button = button;
		}

		public HardwareButtonType Button { get; private set; }
	}

	/// <summary>
	/// Receives the keys registered with a key intercept.
	/// </summary>
	public interface IKeyInterceptTarget
	{
		void NotifyKeyHit(int vkCode);
	}
}
