/// <summary>
/// Shortens a long string to its first six characters, three dots and its last four characters.
/// </summary>
public static class ShortenAddress
{
    /// <summary>
    ///  "0x1234567890abcdef1234567890abcdef12345678"
    ///  → "0x1234...5678"
    /// </summary>
    public static string Format(string address)
    {
        // Null, empty and anything up to 10 characters come back untouched, so the substrings
        // below always have enough characters.
        if (string.IsNullOrEmpty(address) || address.Length < 10)
            return address;

        // если слишком короткая ➙ вернуть как есть
        if (address.Length <= 10) return address;

        // For example, "abcdefghijklmnop" gives start "abcdef" and end "mnop", which become
        // "abcdef...mnop".
        string start = address.Substring(0, 6);
        string end   = address.Substring(address.Length - 4, 4);
        return $"{start}...{end}";
    }
}
