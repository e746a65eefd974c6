namespace LorroRo.Versioning
{
	internal static class VersionComparisonResultExtensions
	{
		/// <summary>
		/// The IComparable form of a result, for sorted collections.
		/// </summary>
		internal static int ToInt(this VersionComparisonResult result)
			=> result.EqualTo ? 0 : result.GreaterThan ? 1 : -1;
	}
}
