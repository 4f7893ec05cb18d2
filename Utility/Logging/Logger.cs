/*
 * Writes one line per call, in the form "yyyy-MM-dd HH:mm:ss.fff [LEVEL] message". The three
 * public methods differ only in the level tag they pass to the shared writer.
 */
using System;
using System.IO;

namespace Utility.Logging
{
	/// <summary>
	/// Appends timestamped, level-tagged lines to HardwareService.log beside the executable.
	/// </summary>
	public static class Logger
	{
		private static readonly object _Sync = new object();
		private static readonly string _LogPath = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "HardwareService.log");

		public static void Info(string message)
		{
			Write("INFO", message);
		}

		public static void Error(string message)
		{
			Write("ERROR", message);
		}

		public static void Fatal(string message)
		{
			Write("FATAL", message);
		}

		private static void Write(string level, string message)
		{
			// The lock keeps threads in this process from appending to the file at the same time;
			// each call opens and closes the file again.
			lock (_Sync)
			{
				File.AppendAllText(_LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
			}
		}
	}
}
