namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// One medical warning shown on a sale line: its icon (an ImageSource), its text and its colour
/// (a Brush). The two WPF values are typed object so that the sale line entity, which carries the
/// list, can be mapped by EF without loading the WPF assemblies (agent, worker, tests).
/// </summary>
public sealed record DciWarning(object Icone, string Texte, object Couleur);
