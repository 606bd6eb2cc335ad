using DalvoNo.Infrastructure;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Sorties;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Répare les ventes CHIFA dont la signature électronique n'avait pas abouti : ces ventes étaient
/// remises en instance avec un motif précis, sans qu'aucune facture CHIFA soit créée, donc sans
/// numéro de facture.
///
/// Ce service ne fabrique pas un numéro à l'aveugle : il cherche la facture CHIFA exactement
/// équivalente dans la base agrément (l'assuré, la date de signature, le rang d'ayant droit), puis
/// relance la numérotation. Sans facture correspondante, la vente reste en instance.
///
/// La recherche se fait uniquement sur les numéros non encore utilisés par DalvoNo, pour éviter de
/// relier une vente à une facture déjà enregistrée.
/// </summary>
public sealed class VentesChifaSignatureEchoueeService : IVentesChifaSignatureEchoueeService
{
    /// <summary>Motif laissé par la numérotation lorsque la signature échoue.</summary>
    public const string Motif = "Signature CHIFA échouée : aucune facture CHIFA ne correspond à cette vente.";

    private readonly Func<AppDbContext> _db;
    private readonly Func<ChifaOfficineContext> _chifa;
    private readonly SortieVenteChifaRepository _ventes;

    public VentesChifaSignatureEchoueeService(
        Func<AppDbContext> dbContextFactory,
        Func<ChifaOfficineContext> chifaContextFactory,
        SortieVenteChifaRepository ventes)
    {
        _db = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _chifa = chifaContextFactory ?? throw new ArgumentNullException(nameof(chifaContextFactory));
        _ventes = ventes ?? throw new ArgumentNullException(nameof(ventes));
    }

    /// <summary>Une vente candidate à la réparation.</summary>
    public sealed record VenteCachee(int Id, DateTime Date, string? Nss, string? Rang, DateTime DateSignature)
    {
        /// <summary>
        /// When no signature timestamp is known, the sale date stands in as the signature date,
        /// matching the query's fallback of SignatureCree to Date.
        /// </summary>
        public VenteCachee(int id, DateTime date, string? nss, string? rang) : this(id, date, nss, rang, date)
        {
        }
    }

    /// <summary>Une facture telle qu'elle est inscrite dans la base prestataire.</summary>
    public sealed record FactureChifa(string NumFact, DateTime DateFact, string? Nss, string? Rang);

    /// <summary>Décision prise pour une vente.</summary>
    public enum Decision
    {
        /// <summary>Plusieurs factures pourraient correspondre : on ne tranche pas.</summary>
        Ambigu,
        /// <summary>Une facture équivalente existe : on peut numéroter la vente.</summary>
        Numeroter,
        /// <summary>Aucune facture ne correspond : la vente doit rester en instance.</summary>
        RemettreEnInstance,
    }

    /// <summary>
    /// Logique de décision, sans accès à la base.
    ///
    /// Elle travaille sur les candidates libres — numéros de facture que DalvoNo
    /// ne référence pas encore — datées du jour de la signature. Sans NSS, toute candidate du jour
    /// rend la décision ambiguë.
    ///
    /// Le CIN n'est pas un critère : le NSS suffit à identifier l'assuré côté CNSS.
    /// </summary>
    public static (Decision Resultat, string? NumFact) Decider(VenteCachee vente, IReadOnlyCollection<FactureChifa> libres)
    {
        // Only the calendar day counts: a free invoice at 17:40 on the signature day is a
        // candidate, one dated the day before is not.
        var candidatesLibres = libres.Where(f => f.DateFact.Date == vente.DateSignature.Date).ToList();

        if (string.IsNullOrWhiteSpace(vente.Nss))
        {
            // Without an insured number nothing can tell same-day invoices apart, so any candidate
            // blocks numbering instead of guessing.
            return candidatesLibres.Count == 0 ? (Decision.RemettreEnInstance, null) : (Decision.Ambigu, null);
        }

        // Invoice numbers were trimmed when read but the sale's number is trimmed here; the
        // comparison is exact and case-sensitive.
        var matches = candidatesLibres
            .Where(f => f.Nss == vente.Nss!.Trim())
            .Where(f => string.IsNullOrWhiteSpace(vente.Rang) || string.IsNullOrWhiteSpace(f.Rang)
                        || f.Rang == vente.Rang!.Trim())
            .ToList();

        // Ambiguous and no-match both leave the sale untouched; only a single match is numbered.
        return matches.Count switch
        {
            0 => (Decision.RemettreEnInstance, null),
            1 => (Decision.Numeroter, matches[0].NumFact),
            _ => (Decision.Ambigu, null),
        };
    }

    /// <summary>
    /// Répare les ventes coincées en instance et retourne le nombre numéroté et le nombre laissé tel quel.
    /// </summary>
    public async Task<(int Reparees, int Inchangees)> ReparerAsync(CancellationToken ct = default)
    {
        // Les ventes en instance sont lues dans la base officine.
        await using var ctx = _db();
        // Les ventes à signer sont relues avec 45 jours de marge : la signature électronique peut tarder
        // au-delà du seul jour de vente, notamment pour des dispensations saisies avec un peu de retard.
        var limite = DateTime.Today.AddDays(-45);
        // Only sales carrying exactly the Motif text are picked up; a sale held for any other
        // reason is never touched here.
        var ventes = await ctx.SortieVenteChifaSets.AsNoTracking()
            .Where(s => s.Date >= limite
                && s.IsInstance && !s.IsInstanceReglee
                && s.MotifsInstance == Motif)
            .Select(s => new VenteCachee(s.Id, s.Date, s.ClientSet!.NSS, s.ClientSet.Rang, s.DateSignature ?? s.Date))
            .ToListAsync(ct);

        if (ventes.Count == 0)
        {
            return (0, 0);
        }

        // The invoice window runs from the earliest signature day to the day after the latest,
        // exclusive, so all signature days are fully covered.
        var debut = ventes.Min(v => v.DateSignature).Date;
        var fin = ventes.Max(v => v.DateSignature).Date.AddDays(1);

        // Les numéros déjà utilisés par DalvoNo sont écartés des candidates.
        var numeros = await ctx.SortieVenteChifaSets.AsNoTracking()
            .Where(s => s.NumeroFacture != null && s.NumeroFacture != "")
            .Select(s => s.NumeroFacture)
            .ToListAsync(ct);
        // Stored numbers are trimmed and compared ignoring case, so a number differing only by
        // spaces or case still counts as used.
        var numerosDalvoNo = new HashSet<string>(numeros.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

        // Les factures sont lues dans la base prestataire.
        List<FactureChifa> factures;
        await using (var chifa = _chifa())
        {
            // The left join keeps invoices without a beneficiary row; their rank is null and
            // therefore matches any sale rank.
            var lignes = await (
                    from f in chifa.Factures
                    join a in chifa.Beneficiaires on new { f.NumAssure, f.RangAd } equals new { a.NumAssure, a.RangAd } into ayantsDroit
                    from a in ayantsDroit.DefaultIfEmpty()
                    where f.DateFact >= debut && f.DateFact < fin && f.NumFact != null
                    select new { f.NumFact, f.DateFact, f.NumAssure, RangAd = a == null ? null : a.RangAd.ToString() })
                .ToListAsync(ct);

            // Invoices without a date are dropped since they can never fall on a signature day.
            factures = lignes
                .Where(f => f.DateFact.HasValue)
                .Select(f => new FactureChifa(
                    NumFact: f.NumFact!.Trim(),
                    DateFact: f.DateFact!.Value,
                    Nss: f.NumAssure?.Trim(),
                    Rang: f.RangAd?.Trim()))
                .ToList();
        }

        // A new list, so numbered invoices can be removed from it without touching the full list
        // used for lookup below.
        var facturesLibres = factures
            .Where(f => !numerosDalvoNo.Contains(f.NumFact))
            .ToList();

        int reparees = 0, inchangees = 0;

        foreach (var vente in ventes)
        {
            var (resultat, numFact) = Decider(vente, facturesLibres);
            // The returned number comes from the free list, which is a subset of factures, so
            // First always finds it.
            var factureTrouvee = resultat == Decision.Numeroter
                ? factures.First(f => f.NumFact == numFact)
                : null;

            // When the invoice day differs from the sale day, the sale is first moved to the
            // invoice date before it receives the number.
            if (factureTrouvee != null && factureTrouvee.DateFact.Date != vente.Date.Date)
            {
                await _ventes.DecalerDateVenteEtClotureManuelleAsync(
                    vente.Id,
                    factureTrouvee.DateFact,
                    $"Réparation signature CHIFA : facture {factureTrouvee.NumFact} datée du {factureTrouvee.DateFact:dd/MM/yyyy}.",
                    ct);
            }

            // Short-circuit: without a matched invoice the repository is never called and the sale
            // counts as unchanged.
            var enregistree = factureTrouvee != null && await _ventes.MettreAJourNumFactureAsync(
                vente.Id,
                factureTrouvee.NumFact,
                Motif,
                ct);

            if (enregistree)
            {
                reparees++;
                // Removing the used invoice keeps a later sale in the same run from being matched
                // to the same number.
                facturesLibres.Remove(factureTrouvee!);
                continue;
            }

            inchangees++;
        }

        return (reparees, inchangees);
    }
}
