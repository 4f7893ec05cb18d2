/*
 * These xUnit tests run the hardware service, connect EventRecorder clients over the net.tcp
 * endpoint and check the readings and events the clients see. The board is driven by rewriting
 * TestService.BoardFile, and the service by custom commands and power events. Next returns
 * recorded events one at a time. With a time limit in milliseconds, the tests expect it to answer
 * "none" when nothing arrives in that time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using ClientLib;
using HardwareService;
using HardwareService.WCF;
using Utility;
using Xunit;

namespace Tests
{
    public class HardwareServiceTests
    {
        [Fact]
        public void ServiceStartsUnderMonoServiceAndStops()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string lockFile = Path.Combine(folder, "service-test.lock");
            // --no-daemon keeps mono-service in the foreground, so this Process is the service
            // itself, and -l: names the lock file that the test expects to hold its process id.
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " HardwareService.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            });
            try
            {
                EventRecorder client = null;
                // The endpoint refuses connections until the service has started, so the connect
                // is retried up to 50 times, 200 ms apart (about 10 s). If every try fails, client
                // stays null and the next line throws.
                for (int i = 0; client == null && i < 50; i++)
                {
                    try { client = new EventRecorder(); } catch (Exception) { Thread.Sleep(200); }
                }
                Assert.Equal(45, client.Service.GetDeviceHighTemperatureThreshold());
                Assert.Equal(service.Id.ToString(), File.ReadAllText(lockFile).Trim());
            }
            finally
            {
                // SIGTERM asks mono-service to stop the service. The test then expects the process
                // to exit within 10 s and the lock file to be removed.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(10000));
            }
            Assert.False(File.Exists(lockFile));
        }

        [Fact]
        public void ReadingsComeFromTheBoardOnlyWhileRunning()
        {
            // 52 lies between the high (45) and critical (60) thresholds, and jack=1 reads as
            // plugged.
            using (TestService service = TestService.Start("temperature=52\njack=1\n"))
            {
                IHardwareServiceContract client = new EventRecorder().Service;
                Assert.Equal(52, client.GetDeviceTemperature());
                Assert.True(client.IsAudioJackActive());
                Assert.Equal(new[] { 45, 60, 70 }, new[] { client.GetDeviceHighTemperatureThreshold(), client.GetDeviceCriticalTemperatureThreshold(), client.GetDeviceShutdownTemperatureThreshold() });

                service.Stop();
                // A server built over the stopped service is called directly, not over WCF. The
                // test expects -1 for readings, false for the jack and Error_NotInitialized for
                // the toggle.
                IHardwareServiceContract stopped = (IHardwareServiceContract)ServerFactory.GetWCFServer(service);
                Assert.Equal(-1, stopped.GetDeviceTemperature());
                Assert.Equal(-1, stopped.GetDeviceShutdownTemperatureThreshold());
                Assert.False(stopped.IsAudioJackActive());
                Assert.Equal(StatusCodes.Error_NotInitialized, stopped.ToggleAudioOutput(true));

                // A service left with no servers rebuilds them on start, and starts them.
                typeof(HardwareService.HardwareService).GetMethod("DeinitializeServers", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
                // OnStart is protected on ServiceBase, so it is called by reflection, with null as
                // its argument array.
                typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { null });
                Assert.Equal(52, new EventRecorder().Service.GetDeviceTemperature());
            }
        }

        [Fact]
        public void ToggleAudioOutputNeedsBothEndpoints()
        {
            using (TestService.Start())
            {
                IHardwareServiceContract client = new EventRecorder().Service;
                Assert.Equal(StatusCodes.OK, client.ToggleAudioOutput(true));
                Assert.Equal(StatusCodes.OK, client.ToggleAudioOutput(false));
            }
            // With only a speaker endpoint listed, toggling is expected to fail with
            // Error_General, while the first run's endpoints let both directions succeed.
            using (TestService.Start(audioEndpoints: "Speakers (onboard)"))
            {
                Assert.Equal(StatusCodes.Error_General, new EventRecorder().Service.ToggleAudioOutput(false));
            }
        }

        [Fact]
        public void SettingsAreSavedAppliedAndLoadedOnRestart()
        {
            using (TestService.Start())
            {
                EventRecorder client = new EventRecorder();
                HardwareServiceSettings settings = client.Service.GetSettings();
                Assert.True(settings.HomeButton.Enabled && settings.PowerButton.Enabled && settings.WindowsHomeKeyEnabled);
                // The first home press under the default settings is expected to reach the client
                // as nothing, since the first event recorded after it is the second press.
                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_SIM_HOME_DOWN);

                settings.HomeButton.AppSpecificAction = true;
                settings.Switch2.SendInputValue = VirtualKey.VK_TAB;
                client.Service.SetSettings(settings);
                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_SIM_HOME_DOWN);
                // "button 2" is HardwareButtonType_HomeButton.
                Assert.Equal("button 2", client.Next());
            }
            // A second service instance is expected to read the settings file that SetSettings
            // wrote during the first.
            using (new TestService())
            {
                HardwareServiceSettings loaded = new EventRecorder().Service.GetSettings();
                Assert.True(loaded.HomeButton.AppSpecificAction);
                Assert.Equal(VirtualKey.VK_TAB, loaded.Switch2.SendInputValue);
            }
        }

        [Fact]
        public void CustomCommandsReachClients()
        {
            using (TestService service = TestService.Start())
            {
                HardwareServiceSettings settings = service.Settings;
                settings.PowerButton.AppSpecificAction = true;
                settings.HomeButton.Enabled = false;
                settings.HomeButton.AppSpecificAction = true;
                // Editing the object from the getter does not change the service until it is
                // assigned back, so the getter hands out a copy.
                Assert.False(service.Settings.PowerButton.AppSpecificAction);
                service.Settings = settings;
                EventRecorder client = new EventRecorder();
                // HardwareDevice has no handler for jack changes and raises no event for them, so
                // this recorder sees only temperature, button and switch events.
                EventRecorder device = new EventRecorder(new HardwareDevice());
                foreach (HardwareCommands command in new[] { HardwareCommands.HARDWAREEVENT_SIM_JACK_PLUGGED, HardwareCommands.HARDWAREEVENT_SIM_JACK_UNPLUGGED,
                    HardwareCommands.HARDWAREEVENT_SIM_TEMP_WARN, HardwareCommands.HARDWAREEVENT_SIM_TEMP_CRIT, HardwareCommands.HARDWAREEVENT_SIM_HOME_DOWN,
                    HardwareCommands.HARDWAREEVENT_SIM_POWER_DOWN, HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW1, HardwareCommands.HARDWAREEVENT_SIM_SWITCH_SW2 })
                {
                    client.Service.SendCustomCommand((int)command);
                }
                // The temperature commands report 45 and 60, the high and critical thresholds. The
                // disabled home button gives no event, power gives button 1, and each switch
                // command gives a press and then a release.
                Assert.Equal(new[] { "jack True", "jack False", "temperature 45 Warning", "temperature 60 Critical", "button 1", "switch 1 True", "switch 1 False", "switch 2 True", "switch 2 False" },
                    new[] { client.Next(), client.Next(), client.Next(), client.Next(), client.Next(), client.Next(), client.Next(), client.Next(), client.Next() });
                Assert.Equal(new[] { "temperature 45 Warning", "temperature 60 Critical", "button 1", "switch 1 True" }, new[] { device.Next(), device.Next(), device.Next(), device.Next() });

                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_POWER_SUSPEND);
                File.WriteAllText(TestService.BoardFile, "jack=1");
                // While suspended, the jack=1 written to the board file is not reported in 2.5 s,
                // which spans more than two 1-second polls. After resume, the next poll reports
                // it.
                Assert.Equal("none", client.Next(2500));
                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_POWER_RESUME);
                Assert.Equal("jack True", client.Next());

                // With no device, a temperature command sends nothing.
                typeof(HardwareService.HardwareService).GetMethod("DeinitializeDevice", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_SIM_TEMP_WARN);
                client.Service.SendCustomCommand((int)HardwareCommands.HARDWAREEVENT_SIM_JACK_PLUGGED);
                // With the device removed, the temperature command sends nothing, so the jack
                // event is the next one recorded.
                Assert.Equal("jack True", client.Next());
            }
        }

        [Fact]
        public void BoardChangesReachClientsUnlessSuspended()
        {
            using (TestService service = TestService.Start())
            {
                EventRecorder client = new EventRecorder();
                File.WriteAllText(TestService.BoardFile, "temperature=50");
                // 50 rises from level 0 to level 1 (at or above 45), so it is reported as a
                // Warning. 51 stays at level 1, so only the jack change is reported after it.
                Assert.Equal("temperature 50 Warning", client.Next());
                File.WriteAllText(TestService.BoardFile, "temperature=51\njack=1");
                Assert.Equal("jack True", client.Next());
                File.WriteAllText(TestService.BoardFile, "temperature=75\njack=1\nswitch2=1");
                // 75 rises to level 3, reported as Shutdown. With no further change, nothing
                // arrives in the next 1.5 s.
                Assert.Equal(new[] { "temperature 75 Shutdown", "switch 2 True", "none" }, new[] { client.Next(), client.Next(), client.Next(1500) });

                // A paused poll returns early and leaves the stored temperature level at 3. After
                // resume, 65 gives level 2, which is no rise, so no alert is sent. The jack and
                // switch changes come out in the order Poll checks them.
                service.Power(PowerBroadcastStatus.Suspend);
                File.WriteAllText(TestService.BoardFile, "temperature=40");
                File.WriteAllText(TestService.BoardFile, "temperature=65\nswitch1=1");
                Assert.Equal("none", client.Next(2500));
                service.Power(PowerBroadcastStatus.ResumeSuspend);
                Assert.Equal(new[] { "jack False", "switch 1 True", "switch 2 False" }, new[] { client.Next(), client.Next(), client.Next() });
            }
        }

        [Fact]
        public void UnknownSwitchOrButtonAndLostServiceAreErrors()
        {
            // With no service running, connecting is expected to throw.
            Assert.ThrowsAny<Exception>(() => new HardwareDevice().ConnectToWCF());
            using (TestService service = TestService.Start())
            {
                // Only switches 1 and 2 and buttons 1 and 2 exist, so number 3 is expected to be
                // rejected.
                Assert.Equal(StatusCodes.Error_General, service.SendSwitchEvent(new SwitchEvent(3, true)));
                Assert.Equal(StatusCodes.Error_General, service.SendHardwareButtonEvent(new HardwareButtonEvent((HardwareButtonType)3)));
                EventRecorder device = new EventRecorder(new HardwareDevice());
                service.Stop();
                // Stopping the service sends OnServiceStopped, so HardwareDevice raises OnError,
                // which the recorder reports as "error".
                Assert.Equal("error", device.Next());
            }
        }
    }
}
