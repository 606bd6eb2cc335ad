using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne du journal unifié des ventes/dispensations magasin.
/// </summary>
public record LotSortieJournalDto(
    long      Id,
    DateTime  Date,
    string    Canal,
    string    Client,
    string    Employe,
    string    Produit,
    string    CodeBarre,
    string    Lot,
    DateOnly? Expiration,
    decimal   Qte,
    bool      EstVrac,
    decimal?  QteUnites,
    decimal   PrixVente,
    // Montant encaissé réel de la ligne ; non émis lorsqu'il est absent.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?  TotalVente,
    bool      EstChifa,
    // Id natif du médicament.
    Guid?     ProduitId = null,
    bool      EstInstance = false,
    bool      EstInstanceReglee = false,
    decimal?  PrixAchat = null,
    decimal?  Marge = null,
    // Majoration de la ligne (0 hors tiers payant).
    decimal   Majoration = 0m,
    // N° d'inscription ordonnancier (0 si non renseigné).
    int       NumeroOrdreOrdonnancier = 0
);
