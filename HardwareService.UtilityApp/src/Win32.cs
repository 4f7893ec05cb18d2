using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HardwareService.UtilityApp
{
    /// <summary>
    /// This is a friend class to the main form.
    /// It provides the API for registering for ConnectedStandby Power Events
    /// </summary>
    public static class Win32
    {
        public delegate void PowerChangedEventHandler();

        /// <summary>
        /// Define the Windows Power Event Codes
        /// </summary>
        private const int WM_POWERBROADCAST = 0x00000218;
        private const Int32 PBT_APMPOWERSTATUSCHANGE = 10;        // power status has changed
        private const Int32 PBT_APMRESUMEAUTOMATIC = 18;          // resume from suspend
        private const Int32 PBT_APMRESUMESUSPEND = 7;             // resuming from suspend
        private const Int32 PBT_APMSUSPEND = 4;                   // system is suspending operation
        private const Int32 PBT_POWERSETTINGCHANGE = 32787;         // user enabled/disabled sleep
        /// <summary>
        /// Tells the registration call that the recipient is a callback structure rather than a
        /// window handle.
        /// </summary>
        private const Int32 DEVICE_NOTIFY_CALLBACK = 2;

        /// <summary>
        /// Define the Connected Standby Callback Structure
        /// </summary>
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        };
        /// <summary>
        /// Must match the native callback signature; type receives one of the PBT codes above.
        /// </summary>
        private delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);
        /// <summary>
        /// Held in a static field so the callback delegate stays reachable for as long as native
        /// code may call it; a local would let the garbage collector reclaim it.
        /// </summary>
        private static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _CallbackRecipient;

        /// <summary>
        /// Let the outside world know when we have seen a power event
        /// </summary>
        public static event PowerChangedEventHandler OnPowerSuspend;
        public static event PowerChangedEventHandler OnPowerResume;

        /// <summary>
        /// Power Registration API that can be used to register for power events that are sent out
        /// and controlled by Microsoft Connected Standby
        /// </summary>
        [DllImport("Powrprof.dll", EntryPoint = "PowerRegisterSuspendResumeNotification", SetLastError = true)]
        private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);

        /// <summary>
        /// Returns the registration handle, or IntPtr.Zero when registration fails.
        /// </summary>
        public static IntPtr RegisterForConnectedStandby()
        {
            IntPtr registrationhandle = new IntPtr();

            _CallbackRecipient = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
            _CallbackRecipient.Callback = new DeviceNotifyCallbackRoutine(DeviceNotifyCallback);
            _CallbackRecipient.Context = IntPtr.Zero;
            IntPtr tmpRecpPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_CallbackRecipient));
            Marshal.StructureToPtr(_CallbackRecipient, tmpRecpPtr, false);
            Marshal.FreeHGlobal(tmpRecpPtr);
            // A nonzero result means registration failed.
            if (PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref _CallbackRecipient, ref registrationhandle) != 0)
                Console.WriteLine("Error registering for power notifications: " + Marshal.GetLastWin32Error());
            else
            {
                Console.WriteLine("Successfully Registered for power notifications!");
                return registrationhandle;
            }

            return IntPtr.Zero;
        }

        [DllImport("Powrprof.dll", EntryPoint = "PowerUnregisterSuspendResumeNotification", SetLastError = true)]
        private static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);

        public static void UnregisterForConnectedStandby(IntPtr registrationhandle)
        {
            PowerUnregisterSuspendResumeNotification(registrationhandle);
        }

        /// <summary>
        /// Handle all the varioues ways the Power Scheme can look and drive
        /// </summary>
        private static int DeviceNotifyCallback(IntPtr context, int type, IntPtr setting)
        {
            Console.WriteLine("Device notify callback called: ");
            switch (type)
            {
                // Only automatic resume and suspend reach subscribers; every other event type is
                // ignored.
                case PBT_APMRESUMEAUTOMATIC:
                    // An event with no subscribers is null, so it is checked before being raised.
                    if (OnPowerResume != null)
                        if(OnPowerResume.GetInvocationList().Length > 0)
                            OnPowerResume();
                    break;
                case PBT_APMSUSPEND:
                    if (OnPowerSuspend != null)
                        if(OnPowerSuspend.GetInvocationList().Length > 0)
                            OnPowerSuspend();
                    break;
                case PBT_APMRESUMESUSPEND:
                    break;

                case PBT_APMPOWERSTATUSCHANGE:
                    break;
                case PBT_POWERSETTINGCHANGE:
                    break;
            }


            // Zero is returned for every event type, handled or not.
            return 0;
        }

    }
}
