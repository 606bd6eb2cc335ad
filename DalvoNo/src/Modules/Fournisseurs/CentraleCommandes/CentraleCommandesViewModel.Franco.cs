using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel
{
    /// <summary>Montant du bon d'un grossiste à l'écran : ses lignes retenues.</summary>
    private decimal MontantBon(Guid fid) => Lignes.Where(l => EstRetenue(l) && CibleDe(l) == fid).Sum(l => l.MontantLigne);

    /// <summary>Ligne de ce bon qui se vend régulièrement : seule candidate pour compléter le franco.</summary>
    private bool EstLigneFranco(LigneCommandeSet l, Guid fid)
        => EstRetenue(l) && !EstBloquee(l) && CibleDe(l) == fid && (l.VelociteRetenue > 0 || l.Velocite > 0);

    /// <summary>Suite à donner au bon du grossiste en appel (ou sans grossiste choisi) : il part du Journal des commandes.</summary>
    private static string BonLiens(CommandeSet c) => $"\n   → {c.TotalLignes} ligne(s), à imprimer ou envoyer depuis le Journal des commandes";
}

/// <summary>Bons des autres grossistes : transmis par le portail depuis le Journal des commandes (statut « Transmise »).</summary>
internal static class PortalSender
{
    internal static string BonLiens(CommandeSet c, string? grossiste) => $"\n   → {c.TotalLignes} ligne(s), à transmettre à {grossiste} depuis le Journal des commandes";
}
