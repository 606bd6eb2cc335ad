using System.Windows.Media;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// One medical warning shown on a sale line: its icon, its text and its colour.
/// </summary>
public sealed record DciWarning(ImageSource Icone, string Texte, Brush Couleur);
