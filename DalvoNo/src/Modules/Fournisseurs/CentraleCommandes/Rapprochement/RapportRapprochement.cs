using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>Rapport de rapprochement d'une commande au stock.</summary>
public sealed record RapportRapprochement(
    Guid CommandeId,
    Guid FournisseurId,
    CommandeStatut Statut,
    IReadOnlyList<EntreeRapprochable> EntreesLiees,
    ResultatRapprochement Resultat);
