/*
 * Holds the options for each switch and button, and the object that groups them. LoadFromConfig
 * deserializes a separate object and CopyFrom copies its nested settings into this one, so an
 * instance that others already hold is updated in place. SaveToConfig writes this object back with
 * the same serializer.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Utility
{
	[DataContract]
	public class SwitchSettings
	{
		[DataMember]
		public bool SendInput { get; set; }

		[DataMember]
		public VirtualKey SendInputValue { get; set; }

		public SwitchSettings Copy()
		{
			// A shallow clone is enough here, because every member is a value type or an enum.
			return (SwitchSettings)MemberwiseClone();
		}
	}

	[DataContract]
	public class ButtonSettings
	{
		[DataMember]
		public bool Enabled { get; set; }

		[DataMember]
		public bool AppSpecificAction { get; set; }

		[DataMember]
		public bool SendInput { get; set; }

		[DataMember]
		public VirtualKey SendInputValue { get; set; }

		[DataMember]
		public bool StartProgram { get; set; }

		[DataMember]
		public string StartProgramPath { get; set; }

		public ButtonSettings Copy()
		{
			// Shallow, but StartProgramPath is an immutable string, so sharing it between the
			// copies does no harm.
			return (ButtonSettings)MemberwiseClone();
		}
	}

	/// <summary>
	/// The service's settings. They cross WCF as a data contract and are kept in
	/// HardwareServiceSettings.xml beside the executable; with no file the defaults stand.
	/// </summary>
	[DataContract]
	public class HardwareServiceSettings
	{
		/// <summary>
		/// Resolved once, from the assembly's folder rather than the current directory, so the file
		/// is found whatever folder the service starts in.
		/// </summary>
		private static readonly string _ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(HardwareServiceSettings).Assembly.Location), "HardwareServiceSettings.xml");

		/// <summary>
		/// Defaults: both buttons and the Windows home key are enabled, and the switches send no
		/// input.
		/// </summary>
		public HardwareServiceSettings()
		{
			Switch1 = new SwitchSettings();
			Switch2 = new SwitchSettings();
			HomeButton = new ButtonSettings { Enabled = true };
			PowerButton = new ButtonSettings { Enabled = true };
			WindowsHomeKeyEnabled = true;
		}

		[DataMember]
		public SwitchSettings Switch1 { get; set; }

		[DataMember]
		public SwitchSettings Switch2 { get; set; }

		[DataMember]
		public ButtonSettings HomeButton { get; set; }

		[DataMember]
		public ButtonSettings PowerButton { get; set; }

		[DataMember]
		public bool WindowsHomeKeyEnabled { get; set; }

		/// <summary>
		/// A deep copy: afterwards the two objects share no nested settings.
		/// </summary>
		public void CopyFrom(HardwareServiceSettings other)
		{
			// Every nested setting of other must be non-null, or this throws a
			// NullReferenceException partway through, leaving the earlier members already
			// replaced.
			Switch1 = other.Switch1.Copy();
			Switch2 = other.Switch2.Copy();
			HomeButton = other.HomeButton.Copy();
			PowerButton = other.PowerButton.Copy();
			WindowsHomeKeyEnabled = other.WindowsHomeKeyEnabled;
		}

		public void LoadFromConfig()
		{
			if (File.Exists(_ConfigPath))
			{
				using (FileStream stream = File.OpenRead(_ConfigPath))
				{
					// A malformed file makes ReadObject throw out of this method, and the current
					// settings stay as they were.
					CopyFrom((HardwareServiceSettings)new DataContractSerializer(typeof(HardwareServiceSettings)).ReadObject(stream));
				}
			}
		}

		public void SaveToConfig()
		{
			// File.Create truncates an existing file, so each save replaces the whole file.
			using (FileStream stream = File.Create(_ConfigPath))
			{
				new DataContractSerializer(typeof(HardwareServiceSettings)).WriteObject(stream, this);
			}
		}
	}
}
