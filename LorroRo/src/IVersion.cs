using System.Diagnostics.CodeAnalysis;

namespace LorroRo.Versioning
{
	/// <summary>
	/// Common type of all versions, so sets and converters can hold any of them; the text form
	/// is ToString().
	/// </summary>
	public interface IVersion
	{
	}

	/// <summary>
	/// Lets generic code (e.g. JSON converters) build a version of type T from its text.
	/// </summary>
	public interface IParseableVersion<T> where T : IParseableVersion<T>
	{
		/// <exception cref="FormatException">The text is not a valid version.</exception>
		static abstract T Parse(string s);

		static abstract bool TryParse([NotNullWhen(true)] string? s, [NotNullWhen(true)] out T? result);
	}
}
