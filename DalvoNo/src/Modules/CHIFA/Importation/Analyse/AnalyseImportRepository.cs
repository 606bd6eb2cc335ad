/*
 * Reads from the local database the sales, unsettled instances, catalogue names and in-stock lots
 * that a list of imported invoices needs, and groups them into a ContexteImport keyed by trimmed
 * CNAS code or beneficiary key. Faits then builds, for one invoice, the local sale with the same
 * invoice number, the nearest unnumbered sale of the same beneficiary, and the first pending
 * instance, and joins them with the status from BilanNonImportees. ChargerAsync must run first.
 * One context serves all invoices, and its Catalogue and Stock dictionaries go into every result
 * as they are.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Importation.NonImportees;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>
/// Assemble les <see cref="FaitsFactureImport"/> d'une facture importée à partir du
/// <see cref="ContexteImport"/>.
/// </summary>
public sealed class AnalyseImportRepository
{
    /// <summary>Tolérance de la date de vente quand une vente locale n'a pas encore le numéro de facture.</summary>
    public static readonly TimeSpan FenetreVenteSansNumero = TimeSpan.FromDays(3);

    private readonly Func<AppDbContext> _db;

    /// <summary>
    /// Without a factory, each call gets a new AppDbContext, which ChargerAsync disposes.
    /// </summary>
    public AnalyseImportRepository(Func<AppDbContext>? db = null) => _db = db ?? (() => new AppDbContext());

    /// <summary>Lit en base locale ce que l'analyse des factures affichées demande : ventes, instances, catalogue et stock.</summary>
    public async Task<ContexteImport> ChargerAsync(IReadOnlyList<FactureImportation> factures, CancellationToken ct)
    {
        // Invoices with no DetailFacts add no codes.
        var codes = factures.SelectMany(f => f.DetailFacts ?? []).Select(l => l.NumEnr.Trim()).Distinct().ToList();
        // Sales are filtered on NSS only; the rank only comes into play through the beneficiary
        // key.
        var beneficiaires = factures.Select(f => f.NumAssure?.Trim()).Distinct().ToList();
        await using var db = _db();
        // The cast to DateTime? makes MinAsync give null on an empty table instead of throwing.
        var premiere = await db.SortieVenteChifaSets.AsNoTracking().MinAsync(s => (DateTime?)s.Date, ct);
        var produits = await db.SPMedicaments.AsNoTracking().Where(p => codes.Contains(p.CodeCNAS))
            .Select(p => new { p.Id, p.CodeCNAS, p.NomCommercial }).ToListAsync(ct);
        var ids = produits.Select(p => p.Id).ToList();
        // Lots with zero or negative stock are left out, so Stock lists only lots that can be
        // taken from.
        var lots = await db.LigneEntrees.AsNoTracking().Where(l => ids.Contains(l.ProduitId) && l.QteStock > 0)
            .Select(l => new { l.ProduitId, l.Id, l.Lot, l.CodeBarre, l.Expiration, l.PrixVente, l.QteStock }).ToListAsync(ct);
        var ventes = await db.SortieVenteChifaSets.AsNoTracking()
            .Where(s => s.ClientSet != null && beneficiaires.Contains(s.ClientSet.NSS))
            .Select(s => new
            {
                s.Id, s.Date, s.NumeroFacture, s.IsInstance, s.IsInstanceReglee, s.ClientSet!.NSS, s.ClientSet.Rang,
                Auteur = s.EmployeSet == null ? "" : s.EmployeSet.Nom + " " + s.EmployeSet.Prenom,
                Lots = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Select(l => new LotSorti(
                    l.CodeCNAS ?? "", l.LigneEntreesSet.Produit.NomCommercial, l.Lot, l.LigneEntreesSet.CodeBarre, l.Expiration, l.Qte)).ToList(),
            }).ToListAsync(ct);

        var c = new ContexteImport { PremiereVente = premiere };
        foreach (var p in produits)
        {
            // If two products share a trimmed code, the one read last wins in both dictionaries.
            c.Catalogue[p.CodeCNAS.Trim()] = p.NomCommercial;
            c.Stock[p.CodeCNAS.Trim()] = lots.Where(l => l.ProduitId == p.Id)
                .Select(l => new LotDisponible(l.Id, p.NomCommercial, l.Lot, l.CodeBarre, l.Expiration, l.PrixVente, l.QteStock)).ToList();
        }
        foreach (var v in ventes)
        {
            var vente = new VenteLocale(v.Id, v.Date, v.Auteur.Trim(), v.Lots);
            var benef = NonImportees.FacturesNonImportees.CleBeneficiaire(v.NSS, v.Rang);
            // Settled instances are dropped. Pending instances and unnumbered sales are grouped
            // per beneficiary. A numbered sale is stored by invoice key, and a later sale with the
            // same key replaces it.
            if (v.IsInstance)
            {
                if (!v.IsInstanceReglee) Ajouter(c.Instances, benef, vente);
            }
            else if (string.IsNullOrWhiteSpace(v.NumeroFacture)) Ajouter(c.VentesSansNumero, benef, vente);
            else c.VentesParNumero[NonImportees.FacturesNonImportees.Cle(v.NumeroFacture)] = vente;
        }
        return c;
    }

    private static void Ajouter(Dictionary<string, List<VenteLocale>> d, string cle, VenteLocale v)
    {
        // Creates the list the first time a key is seen.
        if (!d.TryGetValue(cle, out var l)) d[cle] = l = [];
        l.Add(v);
    }

    public static FaitsFactureImport Faits(
        FactureImportation f, ContexteImport c, BilanNonImportees bilan,
        string periodeLibelle, DateTime maintenant)
    {
        var benef = NonImportees.FacturesNonImportees.CleBeneficiaire(f.NumAssure, f.RangAd);
        c.VentesParNumero.TryGetValue(NonImportees.FacturesNonImportees.Cle(f.NumFact), out var vente);

        VenteLocale? venteSansNumero = null;
        // The three-day window applies on both sides. For an invoice dated the 10th, a sale on the
        // 8th (2 days) is kept and one on the 14th (4 days) is not. An invoice without DateFact
        // gets no match.
        if (f.DateFact is { } d && c.VentesSansNumero.TryGetValue(benef, out var vssLst))
            venteSansNumero = vssLst
                .Where(v => (v.Date - d).Duration() <= FenetreVenteSansNumero)
                .OrderBy(v => (v.Date - d).Duration())
                .FirstOrDefault();

        // Leaves parBene null when the beneficiary has no pending instance, so InstanceEnAttente
        // stays null.
        c.Instances.TryGetValue(benef, out var parBene);

        var rappro = bilan.StatutDe(f.NumFact, f.Etat);
        // A linked local sale makes the invoice count as imported unless it is cancelled.
        if (vente is not null && rappro != StatutImportFacture.Annulee) rappro = StatutImportFacture.Importee;

        // DebutPeriode is set only when the status is established, and a line with no Remboursable
        // value counts as refundable.
        return new FaitsFactureImport
        {
            NumFact = f.NumFact, DateFact = f.DateFact, Etat = f.Etat,
            Rapprochement = rappro, RapprochementEtabli = bilan.EstEtabli,
            DebutPeriode = bilan.EstEtabli ? bilan.Depuis : null,
            PremiereVente = c.PremiereVente, PeriodeLibelle = periodeLibelle, Maintenant = maintenant,
            VenteLiee = vente,
            InstanceEnAttente = parBene?.FirstOrDefault(),
            VenteSansNumero = venteSansNumero,
            Lignes = [.. (f.DetailFacts ?? []).Select(l => new LigneFactureFait(
                l.NumEnr, l.MedicamentDisplay, l.Qte, l.Ppa, l.TarifRef, l.MontPharm, l.MontAs, l.Remboursable ?? true))],
            Catalogue = c.Catalogue, Stock = c.Stock,
        };
    }
}
