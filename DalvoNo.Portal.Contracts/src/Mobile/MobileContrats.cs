/*
 * Immutable record contracts for importing vignette lines, by target type, into an optional entree
 * or inventaire, and for describing which fields of a resource can be searched; they carry only
 * data, with the value-based equality of records.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile
{
    // ---------------- Import vignettes ----------------

    public record VignettesImporterRequest(string TypeCible, int? EntreeId, int? InventaireId, IReadOnlyList<LigneVignetteAImporterDto> Lignes);

    /// <summary>
    /// Lot and Expiration are nullable strings, so a missing value is null.
    /// </summary>
    public record LigneVignetteAImporterDto(Guid ProduitId, decimal Qte, string? Lot, string? Expiration, decimal Ppa, decimal Shp, decimal PrixVente);

    public record VignettesImportResultatDto(int EntreeId, string Libelle, int NbLignes);

    public record ChoixEnum(string Valeur, string Libelle);
    /// <summary>
    /// Callers that omit the last two arguments get Choix as null and MaxLongueur as -1.
    /// </summary>
    public record ChampRecherche(string Chemin, string Libelle, EditeurRecherche Editeur,
        IReadOnlyList<OperateurRecherche> Operateurs, OperateurRecherche OperateurInitial,
        bool OperateurFige, bool ValeurFigee, IReadOnlyList<ChoixEnum>? Choix = null, int MaxLongueur = -1);
    public record SchemaRecherche(string Ressource, IReadOnlyList<ChampRecherche> Champs);
}
