namespace DalvoNo.Core.VoiceCapture;

/// <summary>
/// Blank placeholder for the hidden string table of the voice capture (the status texts that
/// AudioClip, VoiceCaptureController and VoiceCaptureViewModel show), which is not in the tree:
/// nothing is decoded or put in its place. Each member returns an empty string, so the status
/// lines show only their numbers and addresses.
/// </summary>
internal static class StringTable
{
    internal static string GetString0() => string.Empty;
    internal static string GetString1() => string.Empty;
    internal static string GetString2() => string.Empty;
    internal static string GetString3() => string.Empty;
    internal static string GetString4() => string.Empty;
    internal static string GetString30() => string.Empty;
    internal static string GetString31() => string.Empty;
    internal static string GetString32() => string.Empty;
    internal static string GetString53() => string.Empty;
}
