namespace LorroRo.Logging
{
	[Flags]
	public enum LogSettings
	{
		/// <summary>
		/// Only written to the log file.
		/// </summary>
		None = 0,
		/// <summary>
		/// Also printed to the console, when the logger prints to the console at all.
		/// </summary>
		PrintToConsole = 1,
	}
}
