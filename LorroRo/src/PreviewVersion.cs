/*
 * Holds a release number plus an optional preview count, which it parses from and writes back to
 * text such as "1.4.0-preview.2", and orders versions. TryParse splits the text at the first
 * preview marker and hands the part before it to SimpleVersion; Parse wraps TryParse and throws on
 * failure. Compare is the one ordering routine, and CompareTo, Equals and all six operators go
 * through it, so they cannot disagree. A null preview count marks a release.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace LorroRo.Versioning
{
	/// <summary>
	/// A SimpleVersion that may be a preview of that release, e.g. "1.4.0-preview.2". A preview
	/// sorts after the release before it and before its own release.
	/// </summary>
	public sealed class PreviewVersion : IVersion, IParseableVersion<PreviewVersion>, IComparable<PreviewVersion>
	{
		private const string _preview_marker = "-preview.";

		private readonly uint? _preview;

		public PreviewVersion(SimpleVersion simpleVersion, uint? preview = null)
		{
			SimpleVersion = simpleVersion;
			_preview = preview;
		}

		public SimpleVersion SimpleVersion { get; }

		public bool IsRelease => _preview is null;

		public static PreviewVersion Parse(string s)
		{
			ArgumentNullException.ThrowIfNull(s);
			return TryParse(s, out PreviewVersion? result)
				? result
				: throw new FormatException($"'{s}' is not a valid preview version.");
		}

		public static bool TryParse([NotNullWhen(true)] string? s, [NotNullWhen(true)] out PreviewVersion? result)
		{
			result = null;
			if (s is null)
				return false;

			// For "1.4.0-preview.2" the marker is at index 5, giving release "1.4.0" and preview
			// text "2"; with no marker the whole text must parse as a SimpleVersion.
			int marker = s.IndexOf(_preview_marker, StringComparison.Ordinal);
			string release = marker < 0 ? s : s[..marker];
			if (!SimpleVersion.TryParse(release, out SimpleVersion? simple))
				return false;
			if (marker < 0)
			{
				result = new PreviewVersion(simple);
				return true;
			}

			// NumberStyles.None rejects an empty count, signs and spaces, so "1.4.0-preview."
			// fails, as does any text after the digits.
			if (!uint.TryParse(s[(marker + _preview_marker.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out uint preview))
				return false;
			result = new PreviewVersion(simple, preview);
			return true;
		}

		internal static VersionComparisonResult Compare(PreviewVersion? a, PreviewVersion? b)
		{
			// Null sorts before every version and two nulls are equal, as in
			// SimpleVersion.Compare.
			if (a is null || b is null)
				return new VersionComparisonResult(GreaterThan: a is not null, EqualTo: a is null && b is null);

			VersionComparisonResult release = SimpleVersion.Compare(a.SimpleVersion, b.SimpleVersion);
			if (!release.EqualTo)
				return release;
			// Equal when both are releases, or both are previews with the same number.
			if (a._preview == b._preview)
				return new VersionComparisonResult(false, true);
			// Same release: the release itself is newer than any of its previews.
			if (a._preview is null || b._preview is null)
				return new VersionComparisonResult(a._preview is null, false);
			// Both are previews of one release, so the higher count wins: 1.4.0-preview.3 is
			// greater than 1.4.0-preview.2.
			return new VersionComparisonResult(a._preview > b._preview, false);
		}

		public int CompareTo(PreviewVersion? other) => Compare(this, other).ToInt();

		public override bool Equals(object? obj) => obj is PreviewVersion other && this == other;

		/// <summary>
		/// SimpleVersion's hash skips trailing zeros, so versions that Compare calls equal also
		/// share a hash.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(SimpleVersion, _preview);

		public override string ToString()
			=> IsRelease ? SimpleVersion.ToString() : $"{SimpleVersion}{_preview_marker}{_preview}";

		public static bool operator ==(PreviewVersion? a, PreviewVersion? b) => Compare(a, b).EqualTo;
		public static bool operator !=(PreviewVersion? a, PreviewVersion? b) => !Compare(a, b).EqualTo;
		public static bool operator >(PreviewVersion? a, PreviewVersion? b) => Compare(a, b).GreaterThan;
		/// <summary>
		/// Swapping the arguments gives a &lt; b as b &gt; a, and &gt;= as not (b &gt; a), so
		/// EqualTo is only read by == and !=.
		/// </summary>
		public static bool operator <(PreviewVersion? a, PreviewVersion? b) => Compare(b, a).GreaterThan;
		public static bool operator >=(PreviewVersion? a, PreviewVersion? b) => !Compare(b, a).GreaterThan;
		public static bool operator <=(PreviewVersion? a, PreviewVersion? b) => !Compare(a, b).GreaterThan;
	}
}
