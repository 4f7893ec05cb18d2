/*
 * Runs the application as a tray icon that shows the state of a Windows service and passes events
 * between a hardware device and the desktop. The constructor builds the icon and its menu, starts
 * a five-second poll of the service status, subscribes to device events, and hooks the Windows
 * keys and power notifications. Device switch events become synthesized key presses, and
 * temperature and error events become balloon tips. Menu clicks and power changes are sent back to
 * the device as custom commands. SendHardwareButtonEvent applies the service's button settings and
 * is reached when NotifyKeyHit reports a Windows key.
 */
namespace HardwareService.UtilityApp
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using ClientLib;
    using Utility;
    using Logger = Utility.Logging.Logger;

    public class CustomApplicationContext : ApplicationContext, IKeyInterceptTarget
    {
        /// <summary>
        /// Poll period for the service status, in seconds. It is multiplied by 1000 into the
        /// timer's millisecond Interval, so 5 gives 5000 ms.
        /// </summary>
        private static readonly int TimerRefreshSeconds = 5;
        /// <summary>
        /// Balloon tip timeouts in seconds. They are converted to milliseconds when passed to
        /// ShowBalloonTip, so 5 gives 5000 ms.
        /// </summary>
        private static readonly int TemperatureAlertSeconds = 5;
        private static readonly int GeneralAlertSeconds = 5;
        private static readonly string HARDWARESERVICENAME = "Tobii Peltemex Hardware Service";
        private static readonly string DEFAULTSETTINGSAPPPATH = "C:\\Program Files (x86)\\Tobii Peltemex\\Configuration Manager\\TorbeNorSettingsUtil.exe";
        /// <summary>
        /// Keys synthesized for switch presses. Switch 1 maps to the first key, and every other
        /// switch number maps to the second.
        /// </summary>
        private const VirtualKey GibbonSwitch1VirtualKey = VirtualKey.VIRTKEY_GIBBON_SW1;
        private const VirtualKey GibbonSwitch2VirtualKey = VirtualKey.VIRTKEY_GIBBON_SW2;
        private IContainer _Components;
        private NotifyIcon _NotifyIcon;
        private Timer _ServiceTimer;
        private ServiceController _ServiceController;
        private HardwareDevice _Device;
        /// <summary>
        /// Created with this context as its target and told to watch the two Windows keys. It is
        /// also the sender for all synthesized keys.
        /// </summary>
        private KeyInterceptWrapper _InputWrapper = null;
        private Icon _RunningIcon;
        private Icon _StoppedIcon;
        private Icon _NotInstalledIcon;
        /// <summary>
        /// Handle returned by RegisterForConnectedStandby, kept so the finalizer can unregister it.
        /// It stays IntPtr.Zero until the constructor registers.
        /// </summary>
        private IntPtr _ConnectedStandbyRegistrationHandle = IntPtr.Zero;
        /// <summary>
        /// Lock object that serializes switch events, so one switch's down/up keys and configured
        /// key are not interleaved with another callback.
        /// </summary>
        private object _switchSync = new object();

        /// <summary>
        /// Order matters here. InitializeContext must create the notify icon before
        /// InitializeServiceConnection, because its first CheckService call sets the icon image.
        /// </summary>
        public CustomApplicationContext( HardwareDevice device )
        {
            // A null device is rejected before any UI, timer or subscription is created.
            if (null == device)
            {
                throw new ArgumentNullException( "Device cannot be null." );
            }
            _Device = device;
            InitializeContext();

            InitializeServiceConnection();
            InitializeDeviceConnection();

            _InputWrapper = new KeyInterceptWrapper(this);
            _InputWrapper.AddNotifyKey((uint)VirtualKey.VK_LWIN);
            _InputWrapper.AddNotifyKey((uint)VirtualKey.VK_RWIN);

            // Register for power manager events - this will trigger when the HW service sets the handler
            _ConnectedStandbyRegistrationHandle = Win32.RegisterForConnectedStandby();

            // Register our callback for the power manager
            Win32.OnPowerResume += Win32_OnPowerResume;
            Win32.OnPowerSuspend += Win32_OnPowerSuspend;
        }

        private void Win32_OnPowerSuspend()
        {
            // We need to send the service the power suspend command
            TryToExecuteCommand((int)HardwareCommands.HARDWAREEVENT_POWER_SUSPEND);
        }

        private void Win32_OnPowerResume()
        {
            // We need to send the service the power resume command (in case we're transitioning from ConnectedStandby)
            TryToExecuteCommand((int)HardwareCommands.HARDWAREEVENT_POWER_RESUME);
        }

        /// <summary>
        /// The finalizer releases the connected-standby registration. It runs only when the garbage
        /// collector finalizes the context.
        /// </summary>
        ~CustomApplicationContext()
        {
            Win32.UnregisterForConnectedStandby( _ConnectedStandbyRegistrationHandle);
        }

        private void InitializeContext()
        {
            // The stopped and not-installed states use the same icon resource, so the tray image
            // looks the same for both.
            _RunningIcon = Properties.Resources.Hw_SvUtil_ServiceRunningIcon;
            _StoppedIcon = Properties.Resources.Hw_SvUtil_ServiceNotRunningIcon;
            _NotInstalledIcon = Properties.Resources.Hw_SvUtil_ServiceNotRunningIcon;
            _Components = new Container();
            // The icon is visible at once and shows the not-installed image until the first
            // CheckService sets the real state.
            _NotifyIcon = new NotifyIcon( _Components )
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = _NotInstalledIcon,
                Text = Properties.Resources.HwSv_Tooltip,
                Visible = true
            };

            _NotifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            _NotifyIcon.DoubleClick += notifyIcon_DoubleClick;
            _NotifyIcon.MouseUp += notifyIcon_MouseUp;

            // Menu order is the settings launcher first, then one item per simulated hardware
            // event. Each simulation item sends its command through TryToExecuteCommand.
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( Properties.Resources.HwSv_SettingsMenu, showSettingsItem_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate jack plugged", simulateJackPlugged_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate jack unplugged", simulateJackUnplugged_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate high temperature", simulateHighTemperature_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate critical temperature", simulateCriticalTemperature_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate home button", simulateHomeButton_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate power button", simulatePowerButton_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate switch 1", simulateSwitch1_Click ) );
            _NotifyIcon.ContextMenuStrip.Items.Add( ToolStripMenuItemFactory( "Simulate switch 2", simulateSwitch2_Click ) );

            
        }

        /// <summary>
        /// Creates the timer and service controller only if they are absent, so a repeat call
        /// reuses them. CheckService runs once right away, so the icon is correct before the first
        /// tick five seconds later.
        /// </summary>
        private void InitializeServiceConnection()
        {
            if ( null == _ServiceTimer )
            {
                // Timer resolves to the Windows Forms timer here, so Tick runs on the UI thread
                // that owns the notify icon.
                _ServiceTimer = new Timer { Interval = ( TimerRefreshSeconds * 1000 ) };
                _ServiceTimer.Tick += _ServiceTimer_Tick;
            }
            if ( null == _ServiceController )
            {
                _ServiceController = new ServiceController( HARDWARESERVICENAME );
            }
            CheckService();
            _ServiceTimer.Start();
        }

        /// <summary>
        /// Subscribes the four device events. Each call adds one more subscription, so calling this
        /// twice would deliver every event twice.
        /// </summary>
        private void InitializeDeviceConnection()
        {
            if (null == _Device)
            {
                throw new InvalidOperationException( "Device cannot be null." );
            }
            _Device.OnTemperatureAlert += _Device_OnTemperatureAlert;
            _Device.OnButtonEvent += _Device_OnButtonEvent;
            _Device.OnSwitchEvent += _Device_OnSwitchEvent;
            _Device.OnError += _Device_OnError;
        }

        /// <summary>
        /// Shows the exception's message in a warning balloon for 5000 ms (5 seconds times 1000).
        /// </summary>
        private void _Device_OnError( Exception ex )
        {
            _NotifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _NotifyIcon.BalloonTipTitle = "Hardware Service Error";
            _NotifyIcon.BalloonTipText = ex.Message;
            _NotifyIcon.ShowBalloonTip( GeneralAlertSeconds * 1000 );
        }

        /// <summary>
        /// On a press, only the synthesized key-down is sent. On a release, the key-up is sent and
        /// the switch's settings are then looked up, which may send a configured key as well.
        /// </summary>
        private void _Device_OnSwitchEvent(uint switchNum, bool pressed)
        {
            lock (_switchSync)
            {
                // Synthesize Gibbon switch event presses
                switch (switchNum)
                {
                    case 1:
                    {
                        if (pressed)
                        {
                            _InputWrapper.SendDown((ushort)GibbonSwitch1VirtualKey);
                        }
                        else
                        {
                            _InputWrapper.SendUp((ushort)GibbonSwitch1VirtualKey);
                        }
                        break;
                    }

                    // Any switch number other than 1, such as 0 or 3, lands here and drives the
                    // switch 2 key.
                    default:
                    {
                        if (pressed)
                        {
                            _InputWrapper.SendDown((ushort)GibbonSwitch2VirtualKey);
                        }
                        else
                        {
                            _InputWrapper.SendUp((ushort)GibbonSwitch2VirtualKey);
                        }
                        break;
                    }
                }

                // Example: releasing switch 2 with Switch2.SendInput true sends the key-up for the
                // switch 2 key, then SendKey with Switch2.SendInputValue. Releasing switch 3 sends
                // only the key-up.
                if (!pressed)
                {
                    // Settings are fetched on each release, so a change made in the service
                    // applies to the next release.
                    HardwareServiceSettings settings = _Device.GetServiceSettings();
                    SwitchSettings switchSettings = null;

                    // Only switches 1 and 2 have settings entries, and only when the service gave settings.
                    switch (switchNum)
                    {
                        case 1: switchSettings = settings?.Switch1;
                            break;
                        case 2: switchSettings = settings?.Switch2;
                            break;
                        default:
                            break;
                    }

                    // No configured key is sent when settings are null, when the switch has no
                    // entry, or when SendInput is false.
                    if (null != _InputWrapper && null != switchSettings && switchSettings.SendInput)
                    {
                        _InputWrapper.SendKey((int)switchSettings.SendInputValue);
                    }
                }
            }
        }

        /// <summary>
        /// Device button events are received and ignored.
        /// </summary>
        private void _Device_OnButtonEvent( uint button )
        {
        }

        /// <summary>
        /// Title and text are chosen by severity. Warning uses the warning title, while Critical
        /// and Shutdown share the critical title with different text. Any other severity keeps
        /// whatever title and text the balloon last had.
        /// </summary>
        private void _Device_OnTemperatureAlert( int temperature, TemperatureAlertSeverity severity )
        {
            _NotifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
            switch ( severity )
            {
                case TemperatureAlertSeverity.Warning:
                {
                    _NotifyIcon.BalloonTipTitle = Properties.Resources.HwSv_TempWarning;
                    _NotifyIcon.BalloonTipText = Properties.Resources.HwSv_HighTempText;
                    break;
                }
                case TemperatureAlertSeverity.Critical:
                {
                    _NotifyIcon.BalloonTipTitle = Properties.Resources.HwSv_TempCritical;
                    _NotifyIcon.BalloonTipText = Properties.Resources.HwSv_CriticalTempText;
                    break;
                }
                case TemperatureAlertSeverity.Shutdown:
                {
                    _NotifyIcon.BalloonTipTitle = Properties.Resources.HwSv_TempCritical;
                    _NotifyIcon.BalloonTipText = Properties.Resources.HwSv_ShutdownTempText;
                    break;
                }
            }
            _NotifyIcon.ShowBalloonTip( TemperatureAlertSeconds * 1000 );
        }

        private void _ServiceTimer_Tick( object sender, EventArgs e )
        {
            CheckService();
        }

        /// <summary>
        /// Maps the service state onto the tray icon. Running gives the running icon, every other
        /// listed status gives the stopped icon, and a failed read gives the not-installed icon.
        /// </summary>
        private void CheckService()
        {
            if ( null == _ServiceController )
            {
                _NotifyIcon.Icon = _NotInstalledIcon;
                return;
            }

            // Refresh discards the cached status, so Status below reads the current state rather
            // than the value from the previous tick.
            _ServiceController.Refresh();

            try
            {
                switch ( _ServiceController.Status )
                {
                    case ServiceControllerStatus.Running:
                    {
                        _NotifyIcon.Icon = _RunningIcon;
                        break;
                    }

                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                    {
                        _NotifyIcon.Icon = _StoppedIcon;
                        break;
                    }
                }
            }
            catch ( InvalidOperationException ioe )
            {
                // Reading Status throws InvalidOperationException when the named service does not
                // exist; that case is shown as not installed.
                Console.WriteLine( "UtilityApp::CheckService(): failed to read state from service controller, exception was: " + ioe.ToString() );
                _NotifyIcon.Icon = _NotInstalledIcon;
                return;
            }
        }

        /// <summary>
        /// Leaves the menu open on every request.
        /// </summary>
        private void ContextMenuStrip_Opening( object sender, CancelEventArgs e )
        {
            e.Cancel = false;
        }

        private void notifyIcon_DoubleClick( object sender, EventArgs e )
        {
            InvokeSettingsApp();
        }

        /// <summary>
        /// A left click opens the same context menu as a right click, by calling NotifyIcon's
        /// non-public ShowContextMenu through reflection. Other buttons keep the default handling.
        /// </summary>
        private void notifyIcon_MouseUp( object sender, MouseEventArgs e )
        {
            if (e.Button == MouseButtons.Left)
            {
                MethodInfo mi = typeof(NotifyIcon).GetMethod(
                    "ShowContextMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(_NotifyIcon, null);
            }
        }

        private void showSettingsItem_Click( object sender, EventArgs e )
        {
            InvokeSettingsApp();
        }

        /// <summary>
        /// Shared path for menu items and power callbacks. The command is sent to the device only
        /// when one is set.
        /// </summary>
        private void TryToExecuteCommand( int command )
        {
            if ( null != _Device )
            {
                _Device.SendCustomCommand( command );
            }
        }

        private void simulateJackPlugged_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_JACK_PLUGGED );
        }

        private void simulateJackUnplugged_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_JACK_UNPLUGGED );
        }

        private void simulateHighTemperature_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_TEMP_WARN );
        }

        private void simulateCriticalTemperature_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_TEMP_CRIT );
        }

        private void simulateHomeButton_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_HOME_DOWN );
        }

        private void simulatePowerButton_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_POWER_DOWN );
        }

        private void simulateSwitch1_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW1 );
        }

        private void simulateSwitch2_Click( object sender, EventArgs e )
        {
            TryToExecuteCommand( (int)HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW2 );
        }

        /// <summary>
        /// Starts the settings program from its fixed path. If Process.Start throws, the user sees
        /// a message box and the full exception is logged.
        /// </summary>
        private void InvokeSettingsApp()
        {
            string appPath = DEFAULTSETTINGSAPPPATH;
            try
            {
                Process.Start( appPath );
            }
            catch ( Exception ex )
            {
                MessageBox.Show( "Could not launch settings utility. Path was '" + appPath + "'.", "Error launching settings", MessageBoxButtons.OK, MessageBoxIcon.Error );
                Logger.Error( "Could not launch settings utility.Path was '" + appPath + ", error was " + ex.ToString());
            }
        }

        /// <summary>
        /// The code is cut to 16 bits before comparing. Only the left and right Windows keys become
        /// a home button event, and its status result is ignored.
        /// </summary>
        public void NotifyKeyHit(Int32 vkCode)
        {
            VirtualKeyComplete k = (VirtualKeyComplete)(ushort)vkCode;
            if (k == VirtualKeyComplete.VK_LWIN ||
                k == VirtualKeyComplete.VK_RWIN)
            {
                SendHardwareButtonEvent(new HardwareButtonEvent(HardwareButtonType.HardwareButtonType_HomeButton));
            }
        }


        /// <summary>
        /// Sends a simulated event from a hardware button.
        /// Possible events:
        /// HardwareButtonType_PowerButton = 1,
        /// HardwareButtonType_HomeButton = 2
        /// </summary>
        /// <param name="buttonEvent">Type of button event</param>
        /// <returns>StatusCodes.OK on succes</returns>
        public UInt32 SendHardwareButtonEvent(HardwareButtonEvent buttonEvent)
        {
            // Settings may be null. In that case neither button gets a settings entry, and the
            // method ends with Error_General after the checks below.
            HardwareServiceSettings settings = _Device.GetServiceSettings();
            ButtonSettings btnSettings = null;
            int commandValue = -1;

            switch (buttonEvent.Button)
            {
                case HardwareButtonType.HardwareButtonType_PowerButton:
                    {
                        // A disabled power button returns OK at once, before any action runs.
                        if (settings != null && !settings.PowerButton.Enabled)
                        {
                            // Button event was disabled.
                            return StatusCodes.OK;
                        }
                        if (settings != null)
                        {
                            btnSettings = settings.PowerButton;
                        }
                        commandValue = (int)HardwareCommands.HARDWAREEVENT_POWER_DOWN;
                        break;
                    }
                case HardwareButtonType.HardwareButtonType_HomeButton:
                    {
                        // Without settings the Windows key is still sent. Because btnSettings then
                        // stays null, the method returns Error_General.
                        if (settings == null)
                        {
                            _InputWrapper.SendKey((int)VirtualKey.VK_LWIN);
                        }
                        if (settings != null && !settings.HomeButton.Enabled)
                        {
                            // Button event was disabled.
                            return StatusCodes.OK;
                        }

                        // We need to send Windows Key since that is the default behaviour we want in Windows.
                        if (settings != null && settings.WindowsHomeKeyEnabled && null != _InputWrapper)
                        {
                            _InputWrapper.SendKey((int)VirtualKey.VK_LWIN);
                        }

                        if (settings != null)
                        {
                            btnSettings = settings.HomeButton;
                        }
                        commandValue = (int)HardwareCommands.HARDWAREEVENT_HOME_DOWN;
                        break;
                    }
                default:
                    {
                        // ERROR, unknown event
                        return StatusCodes.Error_General;
                    }
            }

            // Both buttons reach this return when settings were null.
            if (btnSettings == null)
            {
                return StatusCodes.Error_General;
            }

            // Actions run in this order: device command, then key, then program start. A failed
            // program start returns Error_General after the first two have already happened.
            if (btnSettings.AppSpecificAction)
            {
                _Device.SendCustomCommand(commandValue);
            }

            if (btnSettings.SendInput && null != _InputWrapper)
            {
                _InputWrapper.SendKey((int)btnSettings.SendInputValue);
            }

            if (btnSettings.StartProgram)
            {
                try
                {
                    System.Diagnostics.Process.Start(btnSettings.StartProgramPath);
                }
                catch (Exception e)
                {
                    Logger.Error(
                        "Could not start the specified program(" + btnSettings.StartProgramPath + "). Error was: " +
                        e.ToString());
                    return StatusCodes.Error_General;
                }
            }

            return StatusCodes.OK;
        }

        /// <summary>
        /// Builds a menu item with the given text. A null handler gives an item that does nothing
        /// when clicked.
        /// </summary>
        public ToolStripMenuItem ToolStripMenuItemFactory( string displayText, EventHandler eventHandler )
        {
            ToolStripMenuItem retVal = new ToolStripMenuItem( displayText );
            if ( null != eventHandler )
            {
                retVal.Click += eventHandler;
            }
            return retVal;
        }
    }
}
