namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Réponse de la liste pharmacien en une requête : un bloc de stats plus une page serveur.</summary>
/// <param name="Total">Total filtré par la recherche, plutôt que tous les médicaments confondus.</param>
public record AdminMedicamentListeDto(int Total, AdminMedicamentStatsDto Stats, AdminPage<AdminMedicamentLigneDto> Page);

/// <summary>Corps d'un <c>POST</c>/<c>PUT</c> de <c>/api/admin/medicaments</c>.</summary>
/// <param name="NouvelleDci">Renseigné : ajout d'une DCI au catalogue avant de matérialiser le soin.</param>
/// <param name="NouveauFabricant">Même mécanisme, variante « hors liste » du Fabricant.</param>
/// <param name="NouvelleMarque">Comme <paramref name="NouveauFabricant"/>, pour la marque.</param>
public record AdminMedicamentSaisie(
    int DciId,
    int FormeId,
    int? FabricantId,
    int? NomMarqueId,
    string? Dosage,
    string? Conditionnement,
    int NbrUnitesParConditionnement,
    string? CodeBarre,
    string? CodeCnas,
    string? NumeroEnregistrement,
    decimal? TarifRef,
    decimal? TauxRemboursement,
    bool Remboursable,
    bool EstGenerique,
    string? NouvelleDci = null,
    string? NouveauFabricant = null,
    string? NouvelleMarque = null);

/// <summary>Données du formulaire (<c>GET .../formulaire</c>) ; <c>DciTexte/FabricantTexte/MarqueTexte</c> : libellés d'affichage.</summary>
public record AdminMedicamentFormulaireDto(AdminMedicamentSaisie Saisie, string? DciTexte, string? FabricantTexte, string? MarqueTexte, string? Info);

/// <summary>Réponse de <c>GET /api/admin/medicaments/{id}</c> (chargement d'un soin).</summary>
public record AdminMedicamentDetailDto(Guid Id, string NomCommercial, AdminMedicamentFormulaireDto Formulaire, bool APhoto);
