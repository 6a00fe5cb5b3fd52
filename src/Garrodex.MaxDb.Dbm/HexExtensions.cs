namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// Hex text of byte arrays, as the log-on commands carry them.
/// </summary>
internal static class HexExtensions
{
    public static string HexToString(this byte[] bytes) => Convert.ToHexString(bytes);

    /// <summary>
    /// Throws FormatException for an odd length or a character that is not a hex digit.
    /// </summary>
    public static byte[] HexStringToByteArray(this string hex) => Convert.FromHexString(hex);
}
