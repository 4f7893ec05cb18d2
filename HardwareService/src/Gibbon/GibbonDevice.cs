using System.Threading;

using Gibbon.Driver;
using Utility;

namespace HardwareService.Gibbon
{
	/// <summary>
	/// The Gibbon board's device layer. While initialized and not paused it reads the board about
	/// once a second and tells the service of temperature rises, jack changes and switch changes.
	/// </summary>
	public class GibbonDevice : IHardwareDevice
	{
		// The levels the tray's alert texts name: high 45C, critical 60C, shutdown 70C.
		private const int HighTemperatureThreshold = 45;
		private const int CriticalTemperatureThreshold = 60;
		private const int ShutdownTemperatureThreshold = 70;
		private const int PollMilliseconds = 1000;
		private const string SpeakerEndpointName = "Speakers";
		private const string HeadphoneEndpointName = "Headphones";

		private readonly object _PollSync = new object();
		private readonly WindowsAudioHelper _AudioHelper = new WindowsAudioHelper();
		private IHardwareNotificationTarget _Target = null;
		private GibbonBoard _Board = null;
		private Timer _PollTimer = null;
		private bool _Paused = false;

		// The last state reported to the service; idle until the first poll.
		private int _TemperatureLevel = 0;
		private bool _JackPlugged = false;
		private bool[] _SwitchPressed = new bool[2];

		public uint Initialize(HardwareService hwService)
		{
			_Target = hwService;
			_Board = new GibbonBoard();
			_PollTimer = new Timer(Poll, null, 0, PollMilliseconds);

			return StatusCodes.OK;
		}

		public uint Deinitialize()
		{
			if (_PollTimer != null)
			{
				_PollTimer.Dispose();
				_PollTimer = null;
			}

			lock (_PollSync)
			{
				_Board = null;
			}

			return StatusCodes.OK;
		}

		/// <summary>
		/// Waits for a poll under way, so that nothing is reported once this returns.
		/// </summary>
		public void Pause()
		{
			lock (_PollSync)
			{
				_Paused = true;
			}
		}

		public void Resume()
		{
			_Paused = false;
		}

		public int DeviceTemperature
		{
			get { return _Board.Temperature; }
		}

		public int DeviceHighTemperatureThreshold
		{
			get { return HighTemperatureThreshold; }
		}

		public int DeviceCriticalTemperatureThreshold
		{
			get { return CriticalTemperatureThreshold; }
		}

		public int DeviceShutdownTemperatureThreshold
		{
			get { return ShutdownTemperatureThreshold; }
		}

		public bool IsAudioJackActive
		{
			get { return _Board.JackPlugged; }
		}

		public SwitchMode SwitchMode
		{
			set { _Board.SwitchMode = (int)value; }
		}

		public uint ToggleAudioOutput(bool useOnboardSpeakers)
		{
			_AudioHelper.Initialize();
			uint status = _AudioHelper.ConfigureDevices(SpeakerEndpointName, HeadphoneEndpointName);
			if (status != StatusCodes.OK)
			{
				return status;
			}

			return useOnboardSpeakers ? _AudioHelper.UseOnboardSpeakers() : _AudioHelper.UseHeadphoneJack();
		}

		/// <summary>
		/// A temperature is reported once each time it rises to a higher threshold level; falling
		/// back lowers the level, so the next rise is reported again.
		/// </summary>
		private void Poll(object state)
		{
			lock (_PollSync)
			{
				if (_Board == null || _Paused)
				{
					return;
				}

				int temperature = _Board.Temperature;
				int level = temperature >= ShutdownTemperatureThreshold ? 3
					: temperature >= CriticalTemperatureThreshold ? 2
					: temperature >= HighTemperatureThreshold ? 1 : 0;
				if (level > _TemperatureLevel)
				{
					_Target.SendTemperatureAlert(temperature);
				}
				_TemperatureLevel = level;

				bool jackPlugged = _Board.JackPlugged;
				if (jackPlugged != _JackPlugged)
				{
					_JackPlugged = jackPlugged;
					_Target.SendJackChangeEvent(jackPlugged);
				}

				for (int i = 0; i < _SwitchPressed.Length; i++)
				{
					bool pressed = _Board.IsSwitchPressed(i + 1);
					if (pressed != _SwitchPressed[i])
					{
						_SwitchPressed[i] = pressed;
						_Target.SendSwitchEvent(new SwitchEvent(i + 1, pressed));
					}
				}
			}
		}
	}
}
