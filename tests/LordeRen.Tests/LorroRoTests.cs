/*
 * Tests the LorroRo library directly: parsing, printing and ordering of PreviewVersion and
 * SimpleVersion, the SHA512 helper, and the Logger. The version tests build values from text with
 * Parse. They compare them through CompareTo, the operators and the IsNewerThan/IsEqualTo helpers,
 * and sort them as keys of a sorted dictionary. The logger tests give each test instance its own
 * temp log file and a logger with three levels. They read the file back, matching each line
 * against one pattern of level, timestamp and message.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;
using LorroRo.Logging;
using LorroRo.Security.Hashing;
using LorroRo.Versioning;
using LorroRo.Versioning.Comparison;
using Xunit;

namespace LordeRen.Tests;

public class LorroRoVersionTests
{
	[Theory]
	[InlineData("1.3.1")]
	[InlineData("10")]
	[InlineData("1.4.0-preview.2")]
	public void PreviewVersion_ParsesAndPrintsTheSameText(string text)
	{
		// The round trip shows that a missing part is not filled in: "10" prints back as "10", not
		// "10.0".
		Assert.Equal(text, PreviewVersion.Parse(text).ToString());
	}

	[Theory]
	[InlineData(null)]
	[InlineData("")]
	[InlineData("1..2")]
	[InlineData("1.a")]
	[InlineData("-1")]
	[InlineData(" 1.0")]
	[InlineData("1.0-preview.")]
	[InlineData("1.0-preview.x")]
	[InlineData("1.0-beta.1")]
	public void BadVersionText_IsRejected(string? text)
	{
		// Both parsers reject the same bad text, including a leading space, a negative part and
		// any suffix other than "-preview.<number>".
		Assert.False(PreviewVersion.TryParse(text, out _));
		Assert.False(SimpleVersion.TryParse(text, out _));
		Exception? error = Record.Exception(() => PreviewVersion.Parse(text!));
		// Null and malformed text may fail in different ways, so either exception type is
		// accepted.
		Assert.True(error is FormatException or ArgumentException);
	}

	[Fact]
	public void PreviewVersions_SortBetweenReleases_AsDictionaryKeys()
	{
		string[] texts = ["1.4.0", "1.3.1", "1.4.0-preview.10", "1.4.0-preview.2", "1.3", "1.4.1-preview.1"];
		// The sorted dictionary orders its keys with PreviewVersion's own comparison. "preview.10"
		// therefore comes after "preview.2" by number, not by text, and every preview sits before
		// its release but after the versions below it.
		var sorted = texts.ToImmutableSortedDictionary(PreviewVersion.Parse, t => t);
		Assert.Equal(
			["1.3", "1.3.1", "1.4.0-preview.2", "1.4.0-preview.10", "1.4.0", "1.4.1-preview.1"],
			sorted.Values);
	}

	[Theory]
	[InlineData("1.3.1", "1.4.0-preview.1", -1)]
	[InlineData("1.4.0-preview.1", "1.4.0", -1)]
	[InlineData("1.4.0-preview.1", "1.4.0-preview.1", 0)]
	[InlineData("2.0", "1.9.9", 1)]
	[InlineData("1.3", "1.3.0", -1)]
	public void PreviewVersion_Operators_AgreeWithOrder(string left, string right, int expected)
	{
		PreviewVersion a = PreviewVersion.Parse(left), b = PreviewVersion.Parse(right);
		Assert.Equal(expected, Math.Sign(a.CompareTo(b)));
		Assert.Equal(expected < 0, a < b);
		Assert.Equal(expected > 0, a > b);
		Assert.Equal(expected <= 0, a <= b);
		Assert.Equal(expected >= 0, a >= b);
		Assert.Equal(expected == 0, a == b);
		Assert.Equal(expected != 0, a != b);
		// IsNewerThan and IsEqualTo must give the same answers as the operators for each case.
		Assert.Equal(expected > 0, a.IsNewerThan(b));
		Assert.Equal(expected == 0, a.IsEqualTo(b));
	}

	[Fact]
	public void AllowDifferentLengthComparisons_TreatsMissingPartsAsZero()
	{
		SimpleVersion ten = SimpleVersion.Parse("10"), tenZero = SimpleVersion.Parse("10.0");
		Assert.True(ten != tenZero);

		// The setting is changed on one operand only. After that, the missing parts count as zero:
		// "10" compares as 10.0 and also as 10.0.0, so it is below 10.0.1.
		ten.AllowDifferentLengthComparisons = true;
		Assert.True(ten == tenZero);
		// Values that compare equal must also hash equal, or they would not match as dictionary
		// keys.
		Assert.Equal(ten.GetHashCode(), tenZero.GetHashCode());
		Assert.True(ten < SimpleVersion.Parse("10.0.1"));
	}

	[Fact]
	public void NullOperands_CompareWithoutThrowing()
	{
		// A null version sorts below any real version, and the operators accept null on either
		// side.
		PreviewVersion? none = null;
		PreviewVersion current = PreviewVersion.Parse("1.3.1");
		Assert.True(none != current);
		Assert.True(none < current);
		Assert.False(current.IsEqualTo(none));
		Assert.True((SimpleVersion?)null == null);
	}

	[Fact]
	public void GetSHA512_ReturnsHexOfTheHash()
	{
		Assert.Equal(
			"ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
			SHA512.GetSHA512(Encoding.ASCII.GetBytes("abc")).ToLower());
	}
}

public class LorroRoLoggerTests : IDisposable
{
	/// <summary>
	/// GetTempFileName creates the empty file the logger writes to, and Dispose deletes it.
	/// </summary>
	private readonly string _log_file = Path.GetTempFileName();
	/// <summary>
	/// Receives each line the ERROR level passes to its logAction.
	/// </summary>
	private readonly List<string> _error_lines = [];
	private readonly Logger _logger;

	public LorroRoLoggerTests()
	{
		// Built like Entrypoint.CreateLordeRenLogger.
		LogLevel[] levels = [
			new LogLevel("FATAL", 0, LogSettings.None),
			new LogLevel("ERROR", 1, LogSettings.PrintToConsole, logAction: _error_lines.Add, sendToBase: false),
			new LogLevel("INFO", 3, LogSettings.PrintToConsole),
		];
		_logger = new Logger(levels, new LogStyle("[%l] %t{yyyy-MM-dd HH:mm:ss} : "), _log_file, "Test", false);
	}

	public void Dispose() => File.Delete(_log_file);

	/// <summary>
	/// The groups are the level name and the message. The middle part matches the timestamp format
	/// written by %t in the style.
	/// </summary>
	private static readonly Regex _line = new(@"^\[(\w+)\] \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} : (.*)$");

	[Fact]
	public async Task Log_WritesStyledLine_AndHandsErrorLinesToTheirAction()
	{
		// The lowercase "info" still reaches the INFO level, so level names are matched without
		// regard to case.
		_logger.Log("info", "hello");
		await _logger.LogAsync("ERROR", "broken");

		string[] lines = File.ReadAllLines(_log_file);
		Assert.Equal(2, lines.Length);
		// Skip(1) drops group 0, the whole match, leaving level and message.
		Assert.Equal(["INFO", "hello"], _line.Match(lines[0]).Groups.Values.Skip(1).Select(g => g.Value));
		Assert.Equal(["ERROR", "broken"], _line.Match(lines[1]).Groups.Values.Skip(1).Select(g => g.Value));
		// The action receives exactly the formatted line written to the file, and only for ERROR;
		// the INFO line does not reach it.
		Assert.Equal([lines[1]], _error_lines);
	}

	[Fact]
	public void Log_UnknownLevel_Throws()
	{
		Assert.Throws<ArgumentException>(() => _logger.Log("DEBUG", "x"));
	}

	[Fact]
	public async Task Log_FromManyThreads_KeepsEveryLineWhole()
	{
		// Even indices log through LogAsync and odd ones through Log on pool threads, so both
		// paths write at the same time.
		await Task.WhenAll(Enumerable.Range(0, 40).Select(i => i % 2 == 0
			? _logger.LogAsync("INFO", $"async {i}")
			: Task.Run(() => _logger.Log("INFO", $"sync {i}"))));

		string[] lines = File.ReadAllLines(_log_file);
		Assert.Equal(40, lines.Length);
		Assert.All(lines, l => Assert.Matches(_line, l));
	}
}
