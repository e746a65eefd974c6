using System.Text.RegularExpressions;

namespace LorroRo.Logging
{
	/// <summary>
	/// The prefix of each line: %l is the level's name, %t{format} the local time in that format.
	/// </summary>
	public sealed partial class LogStyle(string format)
	{
		[GeneratedRegex(@"%t\{([^}]*)\}")]
		private static partial Regex TimeRegex();

		internal string Format(LogLevel level, DateTime time)
			=> TimeRegex()
				.Replace(format, match => time.ToString(match.Groups[1].Value))
				.Replace("%l", level.Name);
	}
}
