namespace DalvoNo.Modules.Core.MessageBoxViews;

/// <summary>Nature d'un message de <see cref="SimpleMessageBoxViewModel"/> : elle en donne la couleur et l'icône.</summary>
public enum MessageType
{
    Information,
    Success,
    Warning,
    Error,
    Confirmation,
}
