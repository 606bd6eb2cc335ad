namespace DalvoNo.Modules.Assistant.Voice;

/// <summary>
/// La question venue du téléphone : le texte, et s'il vient d'une dictée vocale.
/// </summary>
public sealed class QuestionTelephone : EventArgs
{
    public string Texte { get; init; } = string.Empty;
    /// <summary>
    /// True when the text comes from voice dictation rather than typing.
    /// </summary>
    public bool Vocal { get; init; }
}
