/*
 * Builds the CNAS reconciliation for a date range. One query reads invoices dated from du up to
 * but not including au, leaving out states 'A' and 'R' and optionally unsigned invoices. Each
 * invoice is flattened together with its bordereau's state, centre and transferred amount. In
 * memory, invoices are grouped by bordereau to get expected sums, and are also listed as unpaid
 * when their bordereau shows no positive transfer. The summary totals cover only bordereaux whose
 * EnAttente is false.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Reconciliation;

/// <summary>
/// Rapprochement CNAS sur la base CHIFA Officine : pour les factures de la période (hors annulées
/// et rejetées), les sommes attendues par bordereau face au virement reçu, et les factures dont le
/// bordereau n'est pas encore viré (ou qui n'en ont pas).
/// </summary>
public class ChifaReconciliationRepository(Func<ChifaOfficineContext> dbContextFactory)
{
    public async Task<ReconciliationResult> GetReconciliationAsync(DateTime du, DateTime au, bool signeesUniquement, CancellationToken ct = default)
    {
        await using var ctx = dbContextFactory();
        var factures = ctx.Factures.AsNoTracking()
            .Where(f => f.DateFact >= du && f.DateFact < au && f.Etat != 'A' && f.Etat != 'R');
        if (signeesUniquement)
            factures = factures.Where(f => f.Signature != null);

        var lignes = await factures
            .Select(f => new
            {
                f.NumFact, f.DateFact, f.NumAssure, f.RangAd, f.NumBord,
                MontFact = f.MontFact ?? 0m, MontOff = f.MontOff ?? 0m, MontAs = f.MontAs ?? 0m, MontMaj = f.MontMaj ?? 0m,
                Nom = f.Beneficiaire != null ? f.Beneficiaire.Nom + " " + f.Beneficiaire.Prenom : null,
                BordEtat = f.NumBordNavigation != null ? f.NumBordNavigation.Etat : null,
                CodeCentre = f.NumBordNavigation != null ? f.NumBordNavigation.CodeCentre : null,
                MontVir = f.NumBordNavigation != null ? f.NumBordNavigation.MontVir : null,
            })
            .ToListAsync(ct);

        // Invoices without a bordereau number appear only in the unpaid list. Centre, state and
        // transferred amount come from the bordereau row, so the first invoice of a group gives
        // the same values as any other.
        var bordereaux = lignes.Where(l => !string.IsNullOrEmpty(l.NumBord))
            .GroupBy(l => l.NumBord)
            .Select(g => new BordereauReconEntry
            {
                NumBord = g.Key,
                CodeCentre = g.First().CodeCentre,
                Etat = g.First().BordEtat,
                NbFactures = g.Count(),
                SommeFact = g.Sum(l => l.MontFact),
                SommeOff = g.Sum(l => l.MontOff),
                SommeAs = g.Sum(l => l.MontAs),
                SommeMaj = g.Sum(l => l.MontMaj),
                MontVir = g.First().MontVir ?? 0m,
                StatutBadge = ChifaCodes.EtatBordereauBadge(g.First().BordEtat),
            })
            .OrderBy(b => b.NumBord)
            .ToList();

        // An invoice is unpaid when the transferred amount is null, zero or negative. This
        // includes every invoice with no bordereau at all.
        var nonPayees = lignes.Where(l => (l.MontVir ?? 0m) <= 0m)
            .OrderBy(l => l.DateFact)
            .Select(l => new FactureNonPayeeEntry
            {
                NumFact = l.NumFact, DateFact = l.DateFact, NumAssure = l.NumAssure, RangAd = l.RangAd,
                BeneficiaireNom = l.Nom?.Trim(), MontFact = l.MontFact, MontOff = l.MontOff, MontAs = l.MontAs,
                NumBord = l.NumBord, BordereauEtat = l.BordEtat,
                RaisonBadge = ChifaCodes.EtatBordereauBadge(l.BordEtat),
            })
            .ToList();

        // MontantNonPaye sums the CNAS share MontOff of the unpaid invoices. The gap, transferred
        // and expected totals come only from bordereaux not pending.
        var vires = bordereaux.Where(b => !b.EnAttente).ToList();
        return new ReconciliationResult
        {
            Bordereaux = bordereaux,
            FacturesNonPayees = nonPayees,
            NbFacturesNonPayees = nonPayees.Count,
            MontantNonPaye = nonPayees.Sum(f => f.MontOff),
            NbBordereauxEcart = vires.Count(b => b.Ecart != 0m),
            EcartTotal = vires.Sum(b => b.Ecart),
            TotalVire = vires.Sum(b => b.MontVir),
            TotalAttendu = vires.Sum(b => b.Attendu),
        };
    }
}
