/*
 * Positional record with value equality; its last three parameters default to false, null and 0,
 * so callers may omit them.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record BesoinManquantDto(
    Guid      ProduitId,
    string    NomProduit,
    decimal   QteManquante,
    int       NombreInstances,
    decimal   QteSuggere,
    decimal   PrixAchat,
    Guid?     DernierFournisseurId,
    string    DernierFournisseurNom,
    bool      EstCommande = false,
    DateTime? DateCommande = null,
    int       PremiereInstanceId = 0);
