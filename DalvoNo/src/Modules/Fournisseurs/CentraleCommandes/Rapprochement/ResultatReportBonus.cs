namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>Résultat d'un report de bonus sur les lignes d'une commande.</summary>
public sealed record ResultatReportBonus(
    int LignesModifiees,
    int LignesDejaRemisees,
    IReadOnlyList<string> Refus);
