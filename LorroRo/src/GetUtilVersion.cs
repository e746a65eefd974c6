using LorroRo.Versioning;

namespace LorroRo
{
	/// <summary>
	/// The version of this library, logged by apps at start-up.
	/// </summary>
	public static class GetUtilVersion
	{
		public static PreviewVersion VersionAsPreviewVersion { get; } = new(new SimpleVersion(1, 3, 1));
	}
}
