/*
 * Drives the tray application against a service started fresh for each test. xUnit builds a new
 * TrayTests per test, and its field initializers start the service and subscribe an EventRecorder
 * before the constructor connects a HardwareDevice and builds the tray. A global keyboard hook
 * records keys marked injected, which tests read with InjectedKeys. Work the tray does on service
 * callbacks happens only while Pump runs the message loop. Menu items are clicked by label, and
 * private tray members are reached by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ClientLib;
using HardwareService.UtilityApp;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The tray as Program joins it, connected to a service started for each test.</summary>
    public class TrayTests : IDisposable
    {
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr PlayKey(byte vk, int up);

        [DllImport("Powrprof.dll")]
        private static extern uint RaisePowerEvent(uint type);

        /// <summary>
        /// Static and only ever added to, so each hook delegate stays reachable while native code
        /// may still call it, even after its test instance is gone.
        /// </summary>
        private static readonly List<HookProc> Hooks = new List<HookProc>();
        private readonly BlockingCollection<string> _InjectedKeys = new BlockingCollection<string>();
        /// <summary>
        /// Field initializers run in declaration order before the constructor body, so the service
        /// is up before _Client subscribes and before the tray's device connects.
        /// </summary>
        private readonly TestService _Service = TestService.Start();
        private readonly CustomApplicationContext _Tray;
        private readonly NotifyIcon _Icon;
        private readonly EventRecorder _Client = new EventRecorder();

        public TrayTests()
        {
            HardwareDevice device = new HardwareDevice();
            device.ConnectToWCF();
            _Tray = new CustomApplicationContext(device);
            // The tray's private icon, read so tests can check its text, menu and balloons.
            _Icon = Field<NotifyIcon>("_NotifyIcon");

            // Installed after the tray's hook, so it sees every key first and passes it on.
            IntPtr hook = IntPtr.Zero;
            HookProc recorder = (code, wParam, lParam) =>
            {
                // Reads the flags word at offset 8 and keeps only events with bit 0x10 set, the
                // injected ones; the key code at offset 0 is cast to VirtualKey, and a wParam of
                // 0x100 is labelled down, anything else up.
                if ((Marshal.ReadInt32(lParam, 8) & 0x10) != 0)
                {
                    _InjectedKeys.Add((VirtualKey)Marshal.ReadInt32(lParam) + (wParam.ToInt32() == 0x100 ? " down" : " up"));
                }
                // The lambda captures the variable hook, not its value, so this call uses the
                // handle assigned after SetWindowsHookEx returns.
                return CallNextHookEx(hook, code, wParam, lParam);
            };
            Hooks.Add(recorder);
            // A low-level keyboard hook is called through the installing thread's messages, so the
            // recorder runs only while Pump processes them.
            hook = SetWindowsHookEx(13, recorder, IntPtr.Zero, 0);
        }

        /// <summary>Lets the tray handle what the service sent it before the service stops.</summary>
        public void Dispose()
        {
            // The condition is never true, so this is 300 / 20 = 15 rounds of DoEvents and sleep.
            Pump(() => false, 300);
            _Service.Dispose();
        }

        private T Field<T>(string name)
        {
            // A misspelt name makes GetField return null and the call throw.
            return (T)typeof(CustomApplicationContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_Tray);
        }

        private void Click(string label)
        {
            // Single throws if no item or several items carry the label, so a renamed menu entry
            // fails the test here.
            _Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == label).PerformClick();
        }

        /// <summary>Runs the tray's message loop, where it gets the service's events.</summary>
        private static bool Pump(Func<bool> until, int milliseconds = 5000)
        {
            // The condition is checked before each round. With the default 5000 ms that is at most
            // 250 rounds of DoEvents plus a 20 ms sleep, ending early once it holds. The result is
            // checked once more after the loop.
            for (int i = 0; i < milliseconds / 20 && !until(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return until();
        }

        private static void WaitFor(Func<bool> condition)
        {
            Assert.True(Pump(condition));
        }

        private string[] InjectedKeys(int count)
        {
            Pump(() => _InjectedKeys.Count >= count);
            string key;
            // Takes exactly count keys and pads with "none" when fewer arrived, so asking for one
            // more than expected proves no further key came. Keys beyond count stay queued for the
            // next call.
            return Enumerable.Range(0, count).Select(i => _InjectedKeys.TryTake(out key) ? key : "none").ToArray();
        }

        private void ChangeSettings(Action<HardwareServiceSettings> change)
        {
            // Reads, changes and assigns back the whole object, so the service's setter sees the
            // change whether or not the getter returned a copy.
            HardwareServiceSettings settings = _Service.Settings;
            change(settings);
            _Service.Settings = settings;
        }

        [Fact]
        public void StartsWithItsIconMenuAndTooltipFollowingTheService()
        {
            Assert.True(_Icon.Visible);
            Assert.Equal("Hardware Service", _Icon.Text);
            // The expected list is the menu order, which
            // EachSimulateItemReachesTheServiceAndComesBack relies on when it skips the first
            // item.
            Assert.Equal(new[] { "Hardware Service Settings", "Simulate jack plugged", "Simulate jack unplugged", "Simulate high temperature", "Simulate critical temperature",
                "Simulate home button", "Simulate power button", "Simulate switch 1", "Simulate switch 2" }, _Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text));

            string lockFile = Path.Combine(Path.GetTempPath(), "tray-test.lock");
            // Set before CheckService runs; environment variables are process-wide, so it stays
            // set for later tests.
            Environment.SetEnvironmentVariable("HARDWARESERVICE_LOCK_FILE", lockFile);
            MethodInfo checkService = typeof(CustomApplicationContext).GetMethod("CheckService", BindingFlags.Instance | BindingFlags.NonPublic);
            // A lock file holding this process's id gives the running icon; once the file is
            // deleted, CheckService shows the stopped icon.
            File.WriteAllText(lockFile, Process.GetCurrentProcess().Id + "\n");
            checkService.Invoke(_Tray, null);
            Assert.Same(Field<System.Drawing.Icon>("_RunningIcon"), _Icon.Icon);
            File.Delete(lockFile);
            checkService.Invoke(_Tray, null);
            Assert.Same(Field<System.Drawing.Icon>("_StoppedIcon"), _Icon.Icon);
        }

        [Fact]
        public void TemperatureAlertsAndALostServiceShowBalloons()
        {
            Click("Simulate high temperature");
            WaitFor(() => _Icon.BalloonTipTitle == "Warning Temp" && _Icon.BalloonTipText == "High 45C(113F);");
            Click("Simulate critical temperature");
            WaitFor(() => _Icon.BalloonTipTitle == "Critical Temp" && _Icon.BalloonTipText == "Critical 60C(140F);");
            // Rewriting the board file while the service runs raises a third alert that no menu
            // item offers.
            File.WriteAllText(TestService.BoardFile, "temperature=72");
            WaitFor(() => _Icon.BalloonTipText == "Shutdown 70C(158F);");

            _Service.Stop();
            WaitFor(() => _Icon.BalloonTipTitle == "Hardware Service Error");
            // With the service stopped the call reports Error_General, yet the tray still injects
            // the Windows key down and up.
            Assert.Equal(StatusCodes.Error_General, _Tray.SendHardwareButtonEvent(new HardwareButtonEvent(HardwareButtonType.HardwareButtonType_HomeButton)));
            Assert.Equal(new[] { "VK_LWIN down", "VK_LWIN up" }, InjectedKeys(2));
        }

        [Fact]
        public void SwitchEventsSendTheSwitchKeysThenTheConfiguredKey()
        {
            ChangeSettings(settings => { settings.Switch1.SendInput = true; settings.Switch1.SendInputValue = VirtualKey.VK_TAB; settings.Switch2.SendInputValue = VirtualKey.VK_TAB; });
            Click("Simulate switch 1");
            // Switch 1 has SendInput on, so Tab follows its own keys; switch 2 has a value but
            // SendInput off, so the padded third slot must stay "none".
            Assert.Equal(new[] { "VIRTKEY_GIBBON_SW1 down", "VIRTKEY_GIBBON_SW1 up", "VK_TAB down", "VK_TAB up" }, InjectedKeys(4));
            Click("Simulate switch 2");
            Assert.Equal(new[] { "VIRTKEY_GIBBON_SW2 down", "VIRTKEY_GIBBON_SW2 up", "none" }, InjectedKeys(3));

            // A switch with no settings entry, and a switch while the service gives no settings, send only their switch key.
            MethodInfo onSwitch = typeof(CustomApplicationContext).GetMethod("_Device_OnSwitchEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            // As the assertion shows, switch number 3 with pressed false produces only the SW2 up
            // key.
            onSwitch.Invoke(_Tray, new object[] { 3u, false });
            Assert.Equal(new[] { "VIRTKEY_GIBBON_SW2 up" }, InjectedKeys(1));
            _Service.Stop();
            WaitFor(() => _Icon.BalloonTipTitle == "Hardware Service Error");
            onSwitch.Invoke(_Tray, new object[] { 1u, false });
            Assert.Equal(new[] { "VIRTKEY_GIBBON_SW1 up" }, InjectedKeys(1));
        }

        [Fact]
        public void TheWindowsKeyIsHandledAsTheHomeButton()
        {
            string marker = Path.Combine(Path.GetTempPath(), "home-button-program-ran");
            string program = Path.Combine(Path.GetTempPath(), "home-button-program.sh");
            // Deleted first so the wait below passes only when the program runs during this test.
            File.Delete(marker);
            File.WriteAllText(program, "#!/bin/sh\ntouch " + marker + "\n");
            Process.Start("chmod", "+x " + program).WaitForExit();
            ChangeSettings(settings =>
            {
                settings.HomeButton.AppSpecificAction = true;
                settings.HomeButton.SendInput = true;
                settings.HomeButton.SendInputValue = VirtualKey.VK_SPACE;
                settings.HomeButton.StartProgram = true;
                settings.HomeButton.StartProgramPath = program;
            });

            // The Windows key presses return nonzero and the Tab press returns zero; the recorded
            // keys then show both Windows key events followed by Space down and up.
            Assert.NotEqual(IntPtr.Zero, PlayKey((byte)VirtualKey.VK_LWIN, 0));
            Assert.NotEqual(IntPtr.Zero, PlayKey((byte)VirtualKey.VK_LWIN, 1));
            Assert.Equal(IntPtr.Zero, PlayKey((byte)VirtualKey.VK_TAB, 0));
            Assert.Equal(new[] { "VK_LWIN down", "VK_LWIN up", "VK_SPACE down", "VK_SPACE up" }, InjectedKeys(4));
            // Button 2 is what the home button item sends in
            // EachSimulateItemReachesTheServiceAndComesBack.
            Assert.Equal("button 2", _Client.Next());
            WaitFor(() => File.Exists(marker));

            // With the home button disabled, a right Windows key press yields no injected key and
            // no button line within 500 ms.
            ChangeSettings(settings => settings.HomeButton.Enabled = false);
            Assert.NotEqual(IntPtr.Zero, PlayKey((byte)VirtualKey.VK_RWIN, 0));
            Assert.Equal(new[] { "none" }, InjectedKeys(1));
            Assert.Equal("none", _Client.Next(500));
        }

        [Fact]
        public void PowerSuspendAndResumePauseTheServicesDevice()
        {
            // Both calls are expected to return 0; the jack change written between them produces
            // no event for 2.5 s and arrives only after the second call.
            Assert.Equal(0u, RaisePowerEvent(4));
            File.WriteAllText(TestService.BoardFile, "jack=1");
            Assert.Equal("none", _Client.Next(2500));
            Assert.Equal(0u, RaisePowerEvent(18));
            Assert.Equal("jack True", _Client.Next());
        }

        [Fact]
        public void EachSimulateItemReachesTheServiceAndComesBack()
        {
            // Set before clicking; the expected sequence includes button lines for the home and
            // power items.
            ChangeSettings(settings => { settings.HomeButton.AppSpecificAction = true; settings.PowerButton.AppSpecificAction = true; });
            // Skip(1) leaves out the settings item, so the clicks follow the remaining eight items
            // in menu order, each switch item giving a pressed and a released line, ten lines in
            // all.
            foreach (ToolStripItem item in _Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Skip(1))
            {
                item.PerformClick();
            }
            Assert.Equal(new[] { "jack True", "jack False", "temperature 45 Warning", "temperature 60 Critical", "button 2", "button 1", "switch 1 True", "switch 1 False", "switch 2 True", "switch 2 False" },
                Enumerable.Range(0, 10).Select(i => _Client.Next()));
            // The tray handles them too, before the next test's tray records keys.
            Assert.Equal(new[] { "VIRTKEY_GIBBON_SW1 down", "VIRTKEY_GIBBON_SW1 up", "VIRTKEY_GIBBON_SW2 down", "VIRTKEY_GIBBON_SW2 up" }, InjectedKeys(4));
        }
    }

    /// <summary>
    /// Needs no service: builds a SettingsForm directly and reads its private controls by
    /// reflection.
    /// </summary>
    public class SettingsFormTests
    {
        [Fact]
        public void LoadSettingsFillsTheControlsAndGetSettingsReadsThem()
        {
            SettingsForm form = new SettingsForm();
            Func<string, Control> control = name => (Control)typeof(SettingsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            // A new form with nothing loaded reads back VIRTKEY_UNSPECIFIED for switch 1.
            Assert.Equal(VirtualKey.VIRTKEY_UNSPECIFIED, form.GetSettings().Switch1.SendInputValue);

            HardwareServiceSettings settings = new HardwareServiceSettings();
            settings.Switch1.SendInput = true;
            settings.Switch1.SendInputValue = VirtualKey.VK_TAB;
            settings.Switch2.SendInputValue = VirtualKey.VK_SPACE;
            form.LoadSettings(settings);
            Assert.True(((CheckBox)control("chkSw1Input")).Checked && control("cmbSw1Input").Enabled);
            Assert.Equal("Tab", control("cmbSw1Input").Text);
            // Switch 2 has a key but SendInput off, so its box is unchecked and its combo
            // disabled.
            Assert.False(((CheckBox)control("chkSw2Input")).Checked || control("cmbSw2Input").Enabled);

            ((CheckBox)control("chkSw2Input")).Checked = true;
            // Checking the box enables the combo, and GetSettings then returns SendInput true
            // along with the Space that was loaded while the combo was disabled.
            Assert.True(control("cmbSw2Input").Enabled);
            HardwareServiceSettings read = form.GetSettings();
            Assert.True(read.Switch2.SendInput);
            Assert.Equal(VirtualKey.VK_SPACE, read.Switch2.SendInputValue);
            Assert.Equal(VirtualKey.VK_TAB, read.Switch1.SendInputValue);
        }
    }
}
