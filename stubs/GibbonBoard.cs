// Stand-in for the Gibbon board, a device these machines lack. Each read takes the board's state
// from a key=value text file (temperature=°C, jack=0/1, switch1=0/1, switch2=0/1) named by the
// GIBBON_BOARD_FILE environment variable, by default gibbon-board.txt in the temp folder. No file
// or no key reads as idle: cool, unplugged, released.
using System;
using System.Collections.Generic;
using System.IO;

namespace Gibbon.Driver
{
	public class GibbonBoard
	{
		public int SwitchMode { get; set; }

		public int Temperature
		{
			get { return Read("temperature", 25); }
		}

		public bool JackPlugged
		{
			get { return Read("jack", 0) == 1; }
		}

		public bool IsSwitchPressed(int switchNumber)
		{
			return Read("switch" + switchNumber, 0) == 1;
		}

		private static int Read(string key, int idle)
		{
			string path = Environment.GetEnvironmentVariable("GIBBON_BOARD_FILE") ?? Path.Combine(Path.GetTempPath(), "gibbon-board.txt");
			Dictionary<string, int> values = new Dictionary<string, int>();
			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path))
				{
					string[] pair = line.Split('=');
					int value;
					if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out value))
					{
						values[pair[0].Trim()] = value;
					}
				}
			}

			return values.ContainsKey(key) ? values[key] : idle;
		}
	}
}
