using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Historique;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.ControleMedical;

/// <summary>
/// Avis de contrôle médical, lus dans la base Chifa.
/// </summary>
public sealed class AvisControleMedicalRepository
{
    /// <summary>
    /// A fresh context is made per call and disposed at the end of each method.
    /// </summary>
    private readonly Func<ChifaOfficineContext> _chifa;
    public AvisControleMedicalRepository(Func<ChifaOfficineContext> chifa) => _chifa = chifa;

    // ----------------------------------------------------------- reportées

    /// <summary>
    /// Numéros des factures datées depuis <paramref name="depuis"/> et leur décision
    /// de contrôle médical (0 lorsqu'aucune décision n'est portée).
    /// </summary>
    public async Task<List<(string NumFact, int Decision)>> GetDecisionsAsync(DateTime depuis, CancellationToken ct)
    {
        using ChifaOfficineContext chifa = _chifa();
        // The filter is inclusive: an invoice dated exactly at "depuis" is kept.
        var ligne = await chifa.FactureCms.AsNoTracking()
            .Where(f => f.DateFact >= depuis)
            .Select(f => new { f.NumFact, f.DecisionCm })
            .ToListAsync(ct);
        // A missing decision is reported as 0, as the summary states, so callers never see null.
        return ligne.Select(l => (l.NumFact, l.DecisionCm.GetValueOrDefault())).ToList();
    }

    /// <summary>Fenêtre par défaut des avis de contrôle médical à consulter.</summary>
    public static readonly TimeSpan Fenetre = TimeSpan.FromDays(120);

    // ------------------------------------------------------------- lecture

    /// <summary>Avis de contrôle médical récupérés, toutes décisions confondues.</summary>
    public async Task<List<AvisControleMedical>> GetAvisAsync(IReadOnlyCollection<string> numFacts, CancellationToken ct)
    {
        using ChifaOfficineContext chifa = _chifa();

        // ---- factures + lignes lues dans Chifa
        var factures = await chifa.FactureCms.AsNoTracking()
            .Where(f => numFacts.Contains(f.NumFact))
            .Select(f => new { f.NumFact, f.DateFact, f.DateCm, f.DecisionCm, f.RefCm, f.NumAssure, f.RangAd, f.MotifCm, f.MontFact, f.MontOff })
            .ToListAsync(ct);
        // Lines are read for all requested invoices in one query, then matched to each invoice by
        // NumFact in memory. An invoice with no lines gets an empty list.
        var toutesLignes = await (from l in chifa.DetailFactCms.AsNoTracking()
            where numFacts.Contains(l.NumFact)
            join m in chifa.Medicaments on l.NumEnr equals m.NumEnr into ms
            from m in ms.DefaultIfEmpty()
            select new { l.NumFact, l.NumEnr, l.Qte, l.QteAccord, l.QteRej, l.Mont, m.NomCom, m.Dosage, m.Unite, Forme = m.Forme.Libelle, m.Conditionnement })
            .ToListAsync(ct);

        // ---- bénéficiaires des assurés concernés, pour nommer le malade
        List<string> assures = factures.Where(f => f.NumAssure != null).Select(f => f.NumAssure!).Distinct().ToList();
        // Only beneficiaries of insured numbers found on the invoices are loaded. Invoices without
        // an insured number get no patient name.
        var beneficiaires = await chifa.Beneficiaires.AsNoTracking()
            .Where(b => assures.Contains(b.NumAssure))
            .Select(b => new { b.NumAssure, b.RangAd, b.Nom, b.Prenom })
            .ToListAsync(ct);

        // ------------------------------------------------------------------ assemblage des avis
        return factures.Select(e =>
        {
            // The Rang is compared after trimming, with null treated as empty, so a missing rank
            // on both sides still pairs up. When several beneficiaries share the rank, the first
            // one read is used.
            var beneficiaire = beneficiaires.FirstOrDefault(x => x.NumAssure == e.NumAssure
                                                              && (x.RangAd ?? "").Trim() == (e.RangAd ?? "").Trim());
            // A name made only of blanks becomes null further down, so a blank patient name never
            // reaches the notice.
            string? nom = beneficiaire == null ? null : (beneficiaire.Nom + " " + beneficiaire.Prenom).Trim();
            // Telephone and TelephoneDe stay null here. CompleterTelephonesAsync fills them in
            // from the pharmacy's client files.
            return new AvisControleMedical(
                e.NumFact.Trim(), e.DateFact, e.DateCm, e.DecisionCm.GetValueOrDefault(),
                e.RefCm, e.NumAssure, e.RangAd,
                string.IsNullOrWhiteSpace(nom) ? null : nom, e.MotifCm,
                e.MontFact, e.MontOff,
                toutesLignes.Where(l => l.NumFact == e.NumFact).Select(l => new LigneAvisControleMedical(
                    l.NumEnr,
                    HistoriqueConsommationRepository.ComposerDesignation(l.NomCom, l.Dosage, l.Unite, l.Forme, l.Conditionnement),
                    l.Qte, l.QteAccord, l.QteRej,
                    l.Mont)).ToList(),
                null, null);
        }).ToList();
    }

    /// <summary>
    /// Ajoute, à chaque avis dont l'assuré est connu, le téléphone auquel le rappeler :
    /// celui de sa propre fiche dans OFFICINE, à défaut celui d'un membre de sa famille,
    /// dont le nom et le lien sont alors indiqués.
    /// </summary>
    public static async Task<List<AvisControleMedical>> CompleterTelephonesAsync(
        AppDbContext officine, IReadOnlyList<AvisControleMedical> avis, CancellationToken ct)
    {
        // Insured numbers are trimmed before the lookup, and the family dictionary keys are
        // trimmed the same way, so padded values still match.
        List<string> nss = avis.Where(a => !string.IsNullOrWhiteSpace(a.NumAssure))
                               .Select(a => a.NumAssure!.Trim()).Distinct().ToList();
        // With no usable insured number there is nothing to look up, so the database query is
        // skipped. A copy of the input is returned.
        if (nss.Count == 0) return avis.ToList();

        // ---- toute la famille des avis à compléter, regroupée par NSS
        Dictionary<string, List<FicheTelephone>> familles = (await officine.Clients.AsNoTracking()
            .Where(c => c.NSS != null && nss.Contains(c.NSS) && c.Telephone != null && c.Telephone != "")
            .Select(c => new { c.Id, c.NSS, c.Rang, c.Nom, c.Prenom, c.Telephone })
            .ToListAsync(ct))
            .Where(c => !string.IsNullOrWhiteSpace(c.Telephone))
            .Select(c => new FicheTelephone(c.NSS!.Trim(), c.Rang?.Trim() ?? "", (c.Nom + " " + c.Prenom).Trim(), c.Telephone!.Trim(), c.Id))
            .GroupBy(c => c.Nss)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Only a NumAssure that matches a family key, once trimmed, gets a phone. When
        // ChoisirTelephone finds none, the notice is returned unchanged. The result keeps the
        // order and count of the input notices.
        return avis.Select(a => a.NumAssure is { } n && familles.TryGetValue(n.Trim(), out List<FicheTelephone>? famille)
            ? ChoisirTelephone(famille, a.RangAd?.Trim() ?? "") is var (tel, de) && tel is { } ? a with { Telephone = tel, TelephoneDe = de } : a
            : a).ToList();
    }

    /// <summary>
    /// Le téléphone à joindre pour un bénéficiaire, parmi les fiches de sa famille.
    /// <para>
    /// 1. La fiche dont le Rang est celui du bénéficiaire (la plus ancienne si plusieurs).</para>
    /// <para>
    /// 2. À défaut, la fiche au lien le plus proche de l'assuré (Assuré, Conjoint, Enfant,
    /// Ascendant, puis les autres), puis par Rang et par ordre de création (<c>Id</c>).</para>
    /// <para>
    /// Dans ce second cas, retourne aussi le nom et le lien de la fiche retenue, et
    /// (<c>null</c>, <c>null</c>) lorsque la famille est vide.</para>
    /// </summary>
    public static (string? Telephone, string? De) ChoisirTelephone(IReadOnlyList<FicheTelephone> famille, string rangBeneficiaire)
    {
        // 1. Le bénéficiaire est retrouvé par son Rang.
        FicheTelephone? meme = famille.Where(f => f.Rang == rangBeneficiaire).OrderBy(f => f.Id).FirstOrDefault();
        // A match on the beneficiary's own Rang returns no "De" label, since the phone is the
        // patient's own. The Id order makes the oldest file win when several share the Rang.
        if (meme is not null) return (meme.Telephone, null);

        // 2. Repli sur le lien le plus proche de l'assuré, puis l'ordre dans l'annuaire.
        FicheTelephone? meilleur = famille
            .OrderBy(f => OrdreLien(ChifaCodes.LienAyantDroit(f.Rang))).ThenBy(f => f.Rang, StringComparer.Ordinal)
            .ThenBy(f => f.Id).FirstOrDefault();
        // This only happens when the family list is empty. Families built in
        // CompleterTelephonesAsync always hold at least one entry.
        if (meilleur is null) return (null, null);

        // The label reads "name, link", for example "Ali Benali, Conjoint". The placeholder stands
        // in when the file has a blank name.
        string nom = string.IsNullOrWhiteSpace(meilleur.Nom) ? "un ayant droit" : meilleur.Nom;
        return (meilleur.Telephone, nom + ", " + ChifaCodes.LienAyantDroit(meilleur.Rang));
    }

    /// <summary>Plus petit, plus le lien est proche de l'assuré.</summary>
    private static int OrdreLien(string lien) => lien switch
    {
        "Assuré" => 0,
        "Conjoint" => 1,
        "Enfant" => 2,
        "Ascendant" => 3,
        _ => 4,
    };

    /// <summary>
    /// Fiche du <c>Client</c> candidate pour l'appel d'un membre du foyer. <c>Rang</c> dit lequel
    /// des bénéficiaires de l'assuré elle concerne.
    /// </summary>
    public sealed record FicheTelephone(string Nss, string Rang, string Nom, string Telephone, int Id);
}
