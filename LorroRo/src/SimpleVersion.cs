using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace LorroRo.Versioning
{
	/// <summary>
	/// A dotted version of any number of parts, e.g. "1.3.1".
	/// </summary>
	public sealed class SimpleVersion : IVersion, IParseableVersion<SimpleVersion>, IComparable<SimpleVersion>
	{
		public SimpleVersion(params uint[] data)
		{
			if (data.Length == 0)
				throw new ArgumentException("A version needs at least one part.", nameof(data));
			// Copied so the caller's array cannot change this version later.
			Data = [.. data];
		}

		public uint[] Data { get; }

		/// <summary>
		/// When set on either side, missing parts count as zero, so "10" equals "10.0". Otherwise
		/// the longer of two versions that agree on their shared parts is the greater.
		/// </summary>
		public bool AllowDifferentLengthComparisons { get; set; }

		public static SimpleVersion Parse(string s)
		{
			ArgumentNullException.ThrowIfNull(s);
			return TryParse(s, out SimpleVersion? result)
				? result
				: throw new FormatException($"'{s}' is not a valid version.");
		}

		public static bool TryParse([NotNullWhen(true)] string? s, [NotNullWhen(true)] out SimpleVersion? result)
		{
			result = null;
			if (string.IsNullOrEmpty(s))
				return false;

			string[] parts = s.Split('.');
			uint[] data = new uint[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				// NumberStyles.None rejects signs and spaces, which are not part of a version.
				if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out data[i]))
					return false;
			}

			result = new SimpleVersion(data);
			return true;
		}

		/// <summary>
		/// Null sorts before every version, as with IComparable.
		/// </summary>
		internal static VersionComparisonResult Compare(SimpleVersion? a, SimpleVersion? b)
		{
			if (a is null || b is null)
				return new VersionComparisonResult(GreaterThan: a is not null, EqualTo: a is null && b is null);

			int length = Math.Max(a.Data.Length, b.Data.Length);
			for (int i = 0; i < length; i++)
			{
				uint left = i < a.Data.Length ? a.Data[i] : 0;
				uint right = i < b.Data.Length ? b.Data[i] : 0;
				if (left != right)
					return new VersionComparisonResult(left > right, false);
			}

			if (a.Data.Length == b.Data.Length || a.AllowDifferentLengthComparisons || b.AllowDifferentLengthComparisons)
				return new VersionComparisonResult(false, true);
			return new VersionComparisonResult(a.Data.Length > b.Data.Length, false);
		}

		public int CompareTo(SimpleVersion? other) => Compare(this, other).ToInt();

		public override bool Equals(object? obj) => obj is SimpleVersion other && this == other;

		// Trailing zeros are left out so versions equal under AllowDifferentLengthComparisons
		// share a hash.
		public override int GetHashCode()
		{
			HashCode hash = new();
			int length = Data.Length;
			while (length > 1 && Data[length - 1] == 0)
				length--;
			for (int i = 0; i < length; i++)
				hash.Add(Data[i]);
			return hash.ToHashCode();
		}

		public override string ToString() => string.Join('.', Data);

		public static bool operator ==(SimpleVersion? a, SimpleVersion? b) => Compare(a, b).EqualTo;
		public static bool operator !=(SimpleVersion? a, SimpleVersion? b) => !Compare(a, b).EqualTo;
		public static bool operator >(SimpleVersion? a, SimpleVersion? b) => Compare(a, b).GreaterThan;
		public static bool operator <(SimpleVersion? a, SimpleVersion? b) => Compare(b, a).GreaterThan;
		public static bool operator >=(SimpleVersion? a, SimpleVersion? b) => !Compare(b, a).GreaterThan;
		public static bool operator <=(SimpleVersion? a, SimpleVersion? b) => !Compare(a, b).GreaterThan;
	}
}
