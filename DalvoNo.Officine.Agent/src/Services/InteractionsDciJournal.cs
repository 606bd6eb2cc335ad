using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Sorties.LignesSorties;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Détection des interactions médicamenteuses (DCI) d'un panier, en lecture homogène avec le module Sorties
/// (<see cref="InteractionsVenteEnregistree"/>) : mêmes tables, mêmes critères, mêmes libellés.
///
/// <para>Lecture seule : les DCI et l'annuaire des interactions sont un référentiel synchronisé
/// (<c>SyncMirror</c>).</para>
///
/// <para>Périmètre : DCI remplies uniquement sur les spécialités (<c>SPMedicament.DCIId</c>).</para>
///
/// <para>Une ligne de quantité négative est ignorée.</para>
/// </summary>
internal static class InteractionsDciJournal
{
    /// <summary>
    /// Shared empty result returned on every early exit; callers must not rely on getting a fresh
    /// dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyList<Portal.Contracts.Mobile.InteractionVenteDto>> Aucune =
        new Dictionary<int, IReadOnlyList<Portal.Contracts.Mobile.InteractionVenteDto>>();

    /// <summary>
    /// Détecte les interactions de plusieurs ventes en une seule requête.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, IReadOnlyList<Portal.Contracts.Mobile.InteractionVenteDto>>>
        DetecterAsync(
            AppDbContext db,
            IReadOnlyDictionary<int, List<LigneSortieSet>> lignesParVente,
            CancellationToken ct)
    {
        // Only an explicit true enables detection; a missing parameter cache or a null flag both
        // return the shared empty result.
        if (ParametresCache.Current?.AfficherInteractionsDci != true)
            return Aucune;
        if (lignesParVente is null || lignesParVente.Count == 0)
            return Aucune;

        // Un seul balayage des ventes : les lignes portant une DCI servent aussi bien à la requête qui ramasse les
        // paires à examiner qu'à la détection elle-même.
        Dictionary<int, List<(int DciId, string Libelle, decimal Quantite)>>? lignesDciParVente = null;
        HashSet<int>? dcisImpliquees = null;
        foreach (var (venteId, lignes) in lignesParVente)
        {
            List<(int DciId, string Libelle, decimal Quantite)>? lignesDci = null;
            HashSet<int>? dcisVente = null;
            foreach (var ligne in lignes)
            {
                var dciId = DciDe(ligne);
                // Lines without a DCI and negative quantities are skipped; a zero quantity still
                // counts.
                if (dciId == 0 || ligne.Qte < 0) continue;
                (lignesDci ??= []).Add((dciId,
                    ligne.LigneEntreesSet?.Produit?.NomCommercial ?? "N/A",
                    ligne.Qte));
                (dcisVente ??= []).Add(dciId);
            }

            // Une interaction suppose deux DCI distinctes : en deçà, aucune des lignes de cette vente ne peut y prendre part.
            if (dcisVente is null || dcisVente.Count < 2) continue;

            (lignesDciParVente ??= [])[venteId] = lignesDci!;
            (dcisImpliquees ??= []).UnionWith(dcisVente);
        }

        // At least two distinct DCIs across the batch are needed before querying; with fewer, no
        // pair can exist and the database is never hit.
        if (lignesDciParVente is null || dcisImpliquees is null || dcisImpliquees.Count < 2)
            return Aucune;

        // The query keeps only pairs whose two DCIs both appear somewhere in the batch; a pair may
        // still span two sales, so per-sale detection filters again below.
        var ids = dcisImpliquees.ToList();
        var interactions = (await db.Set<DCIInteraction>()
                .AsNoTracking()
                .Where(x => !x.IsDeleted && ids.Contains(x.DCIAId) && ids.Contains(x.DCIBId))
                .Select(x => new { x.Id, x.DCIAId, x.DCIBId, x.Severity, x.Description, x.ConduiteATenir })
                .ToListAsync(ct))
            .Select(x => new InteractionConnue(
                x.Id, x.DCIAId, x.DCIBId, x.Severity, x.Description, x.ConduiteATenir))
            .ToList();

        if (interactions.Count == 0)
            return Aucune;

        // The index and detection are shared with the Sorties module so both give the same pairs
        // and labels.
        var connues = InteractionsVenteEnregistree.Indexer(interactions);
        var resultat = new Dictionary<int, IReadOnlyList<Portal.Contracts.Mobile.InteractionVenteDto>>();
        foreach (var (venteId, lignes) in lignesDciParVente)
        {
            var trouvees = InteractionsVenteEnregistree.Detecter(lignes, connues);
            // Sales with no interaction are absent from the result rather than mapped to an empty
            // list.
            if (trouvees.Count > 0)
                resultat[venteId] = trouvees.Select(VersDto).ToList();
        }

        return resultat;
    }

    public static async Task<IReadOnlyList<Portal.Contracts.Mobile.InteractionVenteDto>> DetecterAsync(
        AppDbContext db, int venteId, IEnumerable<LigneSortieSet> lignes, CancellationToken ct)
    {
        var resultat = await DetecterAsync(
            db, new Dictionary<int, List<LigneSortieSet>> { [venteId] = lignes.ToList() }, ct);
        // A sale filtered out or without findings yields an empty list, never null.
        return resultat.GetValueOrDefault(venteId) ?? [];
    }

    /// <summary>DCI porté par une ligne — <c>0</c> si absente ou si la spécialité n'en déclare pas.</summary>
    private static int DciDe(LigneSortieSet ligne)
        => (ligne.LigneEntreesSet?.Produit as SPMedicament)?.DCIId ?? 0;

    /// <summary>
    /// Blank description or advice texts become null so consumers test one empty case only.
    /// </summary>
    private static Portal.Contracts.Mobile.InteractionVenteDto VersDto(InteractionVente i) => new(
        i.ProduitA, i.ProduitB,
        i.Severity.ToString(),
        DciInteractionsCache.Libelle(i.Severity),
        string.IsNullOrWhiteSpace(i.Description) ? null : i.Description,
        string.IsNullOrWhiteSpace(i.ConduiteATenir) ? null : i.ConduiteATenir);
}
