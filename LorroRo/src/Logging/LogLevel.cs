namespace LorroRo.Logging
{
	/// <summary>
	/// A named level. logAction, when given, gets every formatted line of this level; with
	/// sendToBase false it replaces the logger's own console printing (the file still gets it).
	/// </summary>
	public sealed class LogLevel(
		string name,
		int priority,
		LogSettings settings,
		Action<string>? logAction = null,
		bool sendToBase = true)
	{
		public string Name { get; } = name;
		/// <summary>
		/// Lower is more severe, e.g. FATAL is 0.
		/// </summary>
		public int Priority { get; } = priority;
		internal LogSettings Settings { get; } = settings;
		internal Action<string>? LogAction { get; } = logAction;
		internal bool SendToBase { get; } = sendToBase;
	}
}
