namespace Utility
{
	/// <summary>
	/// Status values returned by the service, the device layer and the tray.
	/// </summary>
	public static class StatusCodes
	{
		public const uint OK = 0;
		public const uint Error_General = 1;
		public const uint Error_NotInitialized = 2;
	}
}
