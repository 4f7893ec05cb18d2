using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Utility;

namespace ClientLib
{
	/// <summary>
	/// Intercepts keys through Windows' low-level keyboard hook and injects keys. A press of a
	/// notify key that was not injected is swallowed and reported once to the target, and its
	/// release is swallowed too; injected keys and all other keys pass on.
	/// </summary>
	public class KeyInterceptWrapper
	{
		private const int WH_KEYBOARD_LL = 13;
		private const int HC_ACTION = 0;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_SYSKEYDOWN = 0x0104;
		private const uint LLKHF_INJECTED = 0x10;
		private const uint KEYEVENTF_KEYUP = 0x0002;

		[StructLayout(LayoutKind.Sequential)]
		private struct KBDLLHOOKSTRUCT
		{
			public uint vkCode;
			public uint scanCode;
			public uint flags;
			public uint time;
			public UIntPtr dwExtraInfo;
		}

		private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

		[DllImport("user32.dll")]
		private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

		private readonly IKeyInterceptTarget _Target;
		// Kept in a field so the delegate lives as long as the hook that calls it.
		private readonly LowLevelKeyboardProc _HookProc;
		private readonly IntPtr _Hook;
		private readonly HashSet<uint> _NotifyKeys = new HashSet<uint>();
		private readonly HashSet<uint> _KeysDown = new HashSet<uint>();

		public KeyInterceptWrapper(IKeyInterceptTarget target)
		{
			_Target = target;
			_HookProc = HookCallback;
			_Hook = SetWindowsHookEx(WH_KEYBOARD_LL, _HookProc, Marshal.GetHINSTANCE(typeof(KeyInterceptWrapper).Module), 0);
		}

		public void AddNotifyKey(uint vkCode)
		{
			_NotifyKeys.Add(vkCode);
		}

		public void SendDown(ushort vkCode)
		{
			keybd_event((byte)vkCode, 0, 0, UIntPtr.Zero);
		}

		public void SendUp(ushort vkCode)
		{
			keybd_event((byte)vkCode, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
		}

		public void SendKey(int vkCode)
		{
			SendDown((ushort)vkCode);
			SendUp((ushort)vkCode);
		}

		private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
		{
			if (nCode == HC_ACTION)
			{
				KBDLLHOOKSTRUCT key = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
				if ((key.flags & LLKHF_INJECTED) == 0 && _NotifyKeys.Contains(key.vkCode))
				{
					int message = wParam.ToInt32();
					if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
					{
						// A held key repeats its press; only the first is reported.
						if (_KeysDown.Add(key.vkCode))
						{
							_Target.NotifyKeyHit((int)key.vkCode);
						}
					}
					else
					{
						_KeysDown.Remove(key.vkCode);
					}

					return (IntPtr)1;
				}
			}

			return CallNextHookEx(_Hook, nCode, wParam, lParam);
		}
	}
}
