/*
 * Runs the hardware service inside the test process and listens to it as a client. TestService's
 * constructor starts the service, so Start first sets the environment variables and the board
 * file. EventRecorder turns each callback into a text line in a blocking queue. Tests read that
 * queue with Next, where a timeout yields "none", so an absent event is asserted like any other
 * line.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using ClientLib;
using Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The service as ServiceBase drives it, with its lifecycle callable from tests.</summary>
    public class TestService : HardwareService.HardwareService
    {
        /// <summary>
        /// One fixed path in the temp directory, shared by every test; Start points
        /// GIBBON_BOARD_FILE at it, and tests rewrite it after Start.
        /// </summary>
        public static readonly string BoardFile = Path.Combine(Path.GetTempPath(), "gibbon-board-tests.txt");

        /// <summary>
        /// ServiceBase does not start the service here, so construction calls OnStart itself with
        /// no arguments.
        /// </summary>
        public TestService()
        {
            OnStart(null);
        }

        public static TestService Start(string board = "", string audioEndpoints = "Speakers (onboard);Headphones (jack)")
        {
            Environment.SetEnvironmentVariable("GIBBON_BOARD_FILE", BoardFile);
            Environment.SetEnvironmentVariable("AUDIO_RENDER_ENDPOINTS", audioEndpoints);
            File.WriteAllText(BoardFile, board);
            // Removes any settings file an earlier run left beside the test binaries, so each
            // start begins without one.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HardwareServiceSettings.xml"));
            return new TestService();
        }

        public void Stop()
        {
            OnStop();
        }

        public void Power(PowerBroadcastStatus status)
        {
            OnPowerEvent(status);
        }

        /// <summary>Stops the service and its device's polling.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnStop();
                OnPowerEvent(PowerBroadcastStatus.Suspend);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>A plain WCF client of the service that records every callback as a line.</summary>
    public class EventRecorder : IHardwareServiceCallback
    {
        /// <summary>
        /// Callbacks may arrive on other threads, so a blocking collection lets Next wait for them.
        /// </summary>
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        public readonly IHardwareServiceContract Service;

        public EventRecorder()
        {
            // The InstanceContext wraps this object, so callbacks sent over this channel reach the
            // methods below.
            Service = new DuplexChannelFactory<IHardwareServiceContract>(new InstanceContext(this),
                HardwareServiceEndpoint.CreateBinding(), new EndpointAddress(HardwareServiceEndpoint.Address)).CreateChannel();
            Service.Subscribe();
        }

        /// <summary>Connects the client library's HardwareDevice and records its events the same way.</summary>
        public EventRecorder(HardwareDevice device)
        {
            // Only four device events are wired here, with errors recorded as "error"; jack, key
            // and stopped lines come only from the other constructor, and Service stays null.
            device.OnTemperatureAlert += OnTemperatureAlert;
            device.OnSwitchEvent += OnSwitchEvent;
            device.OnButtonEvent += OnButtonEvent;
            device.OnError += error => Events.Add("error");
            device.ConnectToWCF();
        }

        public string Next(int milliseconds = 5000)
        {
            string line;
            return Events.TryTake(out line, milliseconds) ? line : "none";
        }

        /// <summary>
        /// Lines use default ToString, so a warning at 45 reads "temperature 45 Warning" and a bool
        /// reads True or False.
        /// </summary>
        public void OnTemperatureAlert(int temperature, TemperatureAlertSeverity severity) { Events.Add("temperature " + temperature + " " + severity); }
        public void OnSwitchEvent(uint switchNumber, bool pressed) { Events.Add("switch " + switchNumber + " " + pressed); }
        public void OnJackChangeEvent(bool isPlugged) { Events.Add("jack " + isPlugged); }
        public void OnButtonEvent(uint button) { Events.Add("button " + button); }
        public void OnNotifyKey(int vkCode) { Events.Add("key " + vkCode); }
        public void OnServiceStopped() { Events.Add("stopped"); }
    }
}
