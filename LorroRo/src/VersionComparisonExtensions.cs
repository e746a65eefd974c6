namespace LorroRo.Versioning.Comparison
{
	/// <summary>
	/// Readable names for the version operators.
	/// </summary>
	public static class VersionComparisonExtensions
	{
		public static bool IsNewerThan(this PreviewVersion version, PreviewVersion? other) => version > other;

		public static bool IsEqualTo(this PreviewVersion version, PreviewVersion? other) => version == other;
	}
}
