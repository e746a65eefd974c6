namespace LorroRo.Security.Hashing
{
	public static class SHA512
	{
		/// <summary>
		/// The hash as hex text, so it can be compared with published checksums.
		/// </summary>
		public static string GetSHA512(byte[] data)
			=> Convert.ToHexString(System.Security.Cryptography.SHA512.HashData(data));
	}
}
