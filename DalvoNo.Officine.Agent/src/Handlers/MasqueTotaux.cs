using DalvoNo.Portal.Contracts.Echanges;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

// Masquage serveur des TOTAUX dans les JOURNAUX (séparation comptable / matière).
// Pures fonctions, aucun accès données : chaque détail de journal est MASQUÉ
// quand l'appelant n'a pas le droit de voir les totaux comptables. Les totaux
// masqués passent à null. Les autres informations restent intactes.
public static class MasqueTotaux
{
    // Masquage générique d'une page de journal (Lignes).
    public static PageJournal<T> Selon<T>(this PageJournal<T> page, bool voitTotaux, Func<T, T> masque)
        => voitTotaux ? page : page with { Lignes = [.. page.Lignes.Select(masque)] };

    /// <summary>
    /// Line masking. A Rejet block keeps its other fields; only its two amounts are nulled. Null
    /// Rejet stays null.
    /// </summary>
    public static VenteLigneDto SansTotaux(this VenteLigneDto l) => l with
    {
        TotalVente = null,
        Rejet = l.Rejet is null ? null : l.Rejet with { MtRejete = null, MtAEncaisserSuiteRejet = null }
    };

    /// <summary>
    /// A null list stays null, and an empty list gives an empty list. It returns a new list, so the
    /// caller's lines are not modified.
    /// </summary>
    private static List<VenteLigneDto>? SansTotaux(this IReadOnlyList<VenteLigneDto>? lignes)
        => lignes?.Select(l => l.SansTotaux()).ToList();

    /// <summary>
    /// The journal header and each of its lines are masked together, so no amount stays visible
    /// through the lines.
    /// </summary>
    public static VenteJournalDto SansTotaux(this VenteJournalDto v) => v with
    {
        TotalNet = null, Versement = null, MontantTPE = null, Lignes = v.Lignes.SansTotaux()
    };

    /// <summary>
    /// The Chifa block, when present, loses its three reimbursement totals as well as the sale
    /// totals.
    /// </summary>
    public static VenteDetailDto SansTotaux(this VenteDetailDto v) => v with
    {
        TotalSortie = null, TotalRemise = null, TotalNet = null, Versement = null, MontantTPE = null,
        Chifa = v.Chifa is null ? null : v.Chifa with { TotalTrAssure = null, TotalOfficine = null, TotalNonRembourse = null },
        Lignes = v.Lignes.SansTotaux()
    };

    public static InstanceJournalDto SansTotaux(this InstanceJournalDto i) => i with
    {
        TotalNet = null, TotalTrAssure = null, Lignes = i.Lignes.SansTotaux()
    };

    public static RejetJournalDto SansTotaux(this RejetJournalDto r) => r with
    {
        MontantRejete = null, TotalNet = null, TotalTrAssure = null, Lignes = r.Lignes.SansTotaux()
    };

    // Montant cession masqué (TotalVente null).
    public static LotSortieJournalDto SansTotaux(this LotSortieJournalDto l) => l with { TotalVente = null };

    // Montant vente masqué (TotalVente null).
    public static VenteManuelleJournalDto SansTotaux(this VenteManuelleJournalDto l) => l with { TotalVente = null };

    // Factures de vente (caisse officine) :
    // HT / TVA / TTC / timbre / total à payer masqués (null).
    public static FactureVenteJournalDto SansTotaux(this FactureVenteJournalDto f) => f with
    {
        MontantHt = null, MontantTva = null, MontantTtc = null, Timbre = null, TotalAPayer = null,
        Lignes = f.Lignes.SansTotaux()
    };

    // Préparation : TotalNet masqué.
    public static PreparationJournalDto SansTotaux(this PreparationJournalDto p) => p with { TotalNet = null };

    // Pertes : TotalSortie masqué.
    public static PerteJournalDto SansTotaux(this PerteJournalDto p) => p with { TotalSortie = null };

    public static EchangeEnvoyeJournalDto SansTotaux(this EchangeEnvoyeJournalDto e) => e with
    {
        Total = null, Lignes = e.Lignes.SansTotaux()
    };

    // ── Facturation Chifa ── montants masqués (facturier + détail).
    public static ChifaFactureJournalDto SansTotaux(this ChifaFactureJournalDto f) => f with
    {
        MontFact = null, MontAs = null, MontOff = null,
        Lignes = f.Lignes?.Select(l => l.SansTotaux()).ToList()
    };

    /// <summary>
    /// Also used by the invoice list above. Each Chifa line loses only its two amounts.
    /// </summary>
    public static ChifaLigneFactureDto SansTotaux(this ChifaLigneFactureDto l) => l with
    {
        Mont = null, MontAs = null
    };

    /// <summary>
    /// The header is masked with the same method as the journal, so list and detail hide the same
    /// fields.
    /// </summary>
    public static ChifaFactureDetailDto SansTotaux(this ChifaFactureDetailDto d) => d with
    {
        Entete = d.Entete.SansTotaux(),
        Lignes = d.Lignes.Select(l => l.SansTotaux()).ToList()
    };

    /// <summary>
    /// Each invoice is masked in place with its two amounts only. Factures is read directly, so it
    /// must not be null.
    /// </summary>
    public static ChifaBeneficiaireDetailDto SansTotaux(this ChifaBeneficiaireDetailDto d) => d with
    {
        Factures = d.Factures.Select(f => f with { MontFact = null, MontAs = null }).ToList()
    };

    public static ChifaFactureCmJournalDto SansTotaux(this ChifaFactureCmJournalDto f) => f with
    {
        MontFact = null, MontAs = null
    };

    /// <summary>
    /// Header masked as in the CM journal. On each line only Mont is nulled.
    /// </summary>
    public static ChifaFactureCmDetailDto SansTotaux(this ChifaFactureCmDetailDto d) => d with
    {
        Entete = d.Entete.SansTotaux(),
        Lignes = d.Lignes.Select(l => l with { Mont = null }).ToList()
    };

    // Écart facture ↔ saisie : tolérance au-delà de laquelle le signal est levé.
    private const decimal ToleranceEcartFacture = 1m;

    // Réceptions fournisseur : montants cumulés masqués ; l'anomalie « écart
    // facture ↔ saisie » est calculée sur les montants d'origine, seul le
    // signal reste visible.
    public static EntreeJournalDto SansTotaux(this EntreeJournalDto e)
    {
        // The signal is computed from e, not masque, so it uses the original amounts before they
        // are nulled. Only AEcartFacture is written after the copy; reading masque here would
        // always see null totals.
        var masque = e with
        {
            TotalNet = null, TotalNetFacture = null
        };
        // A zero or missing invoice total counts as "no invoice entered", so no gap is flagged. A
        // missing TotalNet counts as 0: invoice 120 with no TotalNet gives a gap of 120, so the
        // flag is raised.
        decimal? fact = e.TotalNetFacture is { } a && a != 0m ? a : null;
        // Strictly above the tolerance: a gap of exactly 1 is not flagged, and 1.01 is.
        return masque with
        {
            AEcartFacture = fact is { } f && Math.Abs(f - (e.TotalNet ?? 0m)) > ToleranceEcartFacture
        };
    }

    /// <summary>
    /// The detail has no mismatch flag to keep: every total, including the invoice total, is
    /// nulled.
    /// </summary>
    public static EntreeDetailDto SansTotaux(this EntreeDetailDto e) => e with
    {
        TotalHt = null, TotalTva = null, TotalTtc = null, TotalRemise = null, TotalNet = null,
        TotalNetFacture = null
    };

    // Achats comptoir : montants cumulés masqués.
    public static AchatJournalDto SansTotaux(this AchatJournalDto a) => a with
    {
        TotalHt = null, TotalTtc = null, TotalRemise = null, TotalNet = null
    };

    // Régularisations + inventaires : montants masqués.
    public static RegularisationJournalDto SansTotaux(this RegularisationJournalDto r) => r with
    {
        TotalNet = null
    };

    /// <summary>
    /// Inventory journal: only the difference total is hidden; quantities stay.
    /// </summary>
    public static InventaireJournalDto SansTotaux(this InventaireJournalDto i) => i with { TotalDiff = null };

    // Inventaire / comptage dirigé : écarts (TotalDiff) masqués.
    public static InventaireDto SansTotaux(this InventaireDto i) => i with { TotalDiff = null };
    /// <summary>
    /// Count result: same rule as InventaireDto, only TotalDiff is nulled.
    /// </summary>
    public static ComptageResultatDto SansTotaux(this ComptageResultatDto c) => c with { TotalDiff = null };

    public static AchatClientJournalDto SansTotaux(this AchatClientJournalDto a) => a with { TotalNet = null };

    public static EchangeRecuJournalDto SansTotaux(this EchangeRecuJournalDto e) => e with { TotalNet = null };

    // Échange reçu : total et montants des lignes masqués.
    public static EchangeEntrantDto SansTotaux(this EchangeEntrantDto e) => e with
    {
        TotalNet = null,
        Lignes = [.. e.Lignes.Select(l => l with { TotalNetLigne = null })]
    };

    // ── Rapprochements réception ↔ facture fournisseur ── montants
    //    (total facture + total des entrées liées) masqués.
    public static EntreeRapprochableDto SansTotaux(this EntreeRapprochableDto e) => e with
    {
        TotalNet = null
    };

    /// <summary>
    /// Each linked receipt is masked with the same method used for the standalone list, so its
    /// TotalNet is hidden here too.
    /// </summary>
    public static RapprochementCommandeDto SansTotaux(this RapprochementCommandeDto r) => r with
    {
        MontantFacture = null,
        EntreesLiees = [.. r.EntreesLiees.Select(e => e.SansTotaux())]
    };
}
