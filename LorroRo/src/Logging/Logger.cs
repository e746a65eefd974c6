namespace LorroRo.Logging
{
	/// <summary>
	/// Appends every line to one file. Safe to call from several threads at once.
	/// </summary>
	public sealed class Logger(LogLevel[] levels, LogStyle style, string filePath, string name, bool printToConsole)
	{
		// One gate for Log and LogAsync, so sync and async writers never interleave in the file.
		private readonly SemaphoreSlim _file_gate = new(1, 1);

		public string Name { get; } = name;

		public void Log(string level, string message)
		{
			(LogLevel logLevel, string line) = Prepare(level, message);
			_file_gate.Wait();
			try
			{
				File.AppendAllText(filePath, line + Environment.NewLine);
			}
			finally
			{
				_file_gate.Release();
			}
			Dispatch(logLevel, line);
		}

		public async Task LogAsync(string level, string message)
		{
			(LogLevel logLevel, string line) = Prepare(level, message);
			await _file_gate.WaitAsync();
			try
			{
				await File.AppendAllTextAsync(filePath, line + Environment.NewLine);
			}
			finally
			{
				_file_gate.Release();
			}
			Dispatch(logLevel, line);
		}

		private (LogLevel, string) Prepare(string level, string message)
		{
			// Callers differ in case ("info" and "INFO"), so names match whatever their case.
			LogLevel logLevel = levels.FirstOrDefault(l => string.Equals(l.Name, level, StringComparison.OrdinalIgnoreCase))
				?? throw new ArgumentException($"Unknown log level '{level}'.", nameof(level));
			return (logLevel, style.Format(logLevel, DateTime.Now) + message);
		}

		// Runs outside the file gate, so a slow handler does not hold up other writers.
		private void Dispatch(LogLevel level, string line)
		{
			level.LogAction?.Invoke(line);
			if (printToConsole && level.SendToBase && level.Settings.HasFlag(LogSettings.PrintToConsole))
				Console.WriteLine(line);
		}
	}
}
