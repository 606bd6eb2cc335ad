namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>
/// Réception présentée à la pharmacienne comme candidate au lien avec une commande.
/// </summary>
public sealed record EntreeRapprochable(
    int EntreeId,
    string? Numero,
    DateTime DateEntree,
    decimal TotalNet,
    int NbLignes,
    bool Liee,
    int NbAutresCommandes);
