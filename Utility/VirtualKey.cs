namespace Utility
{
	/// <summary>
	/// Keys a switch or button can send, on Windows' virtual-key codes. The two Gibbon switch keys
	/// use codes that Windows leaves unassigned.
	/// </summary>
	public enum VirtualKey : ushort
	{
		VIRTKEY_UNSPECIFIED = 0,
		VK_LBUTTON = 0x01,
		VK_RBUTTON = 0x02,
		VK_TAB = 0x09,
		VK_RETURN = 0x0D,
		VK_ESCAPE = 0x1B,
		VK_SPACE = 0x20,
		VK_PAGEUP = 0x21,
		VK_PAGEDOWN = 0x22,
		VK_END = 0x23,
		VK_HOME = 0x24,
		VK_LEFT = 0x25,
		VK_UP = 0x26,
		VK_RIGHT = 0x27,
		VK_DOWN = 0x28,
		VK_INSERT = 0x2D,
		VK_DELETE = 0x2E,
		VK_LWIN = 0x5B,
		VK_RWIN = 0x5C,
		VIRTKEY_GIBBON_SW1 = 0x88,
		VIRTKEY_GIBBON_SW2 = 0x89
	}

	public enum VirtualKeyComplete : ushort
	{
		VK_LWIN = 0x5B,
		VK_RWIN = 0x5C
	}
}
