namespace App;

/// <summary>
/// Blank placeholder: the encoded data that <see cref="StringPool"/> reads its strings from is not in the
/// tree. Nothing is decoded and no text is put in its place: each of the 58 entries is an empty string.
/// </summary>
internal partial class StringPool
{
    static StringPool() => CachedStrings = Enumerable.Repeat(string.Empty, 58).ToArray();
}
