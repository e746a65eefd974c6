namespace LorroRo.Versioning
{
	/// <summary>
	/// Used internally to pass information about a comparison between two versions evaluated
	/// to some point
	/// </summary>
	internal readonly record struct VersionComparisonResult(bool GreaterThan, bool EqualTo);
}
