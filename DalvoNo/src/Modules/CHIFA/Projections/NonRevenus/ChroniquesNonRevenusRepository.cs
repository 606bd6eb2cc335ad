/*
 * Builds the list of chronic-treatment patients who have not come back. It reads CHIFA invoice
 * lines and each patient's last visit through short-lived contexts made by the chifa factory, and
 * passes them to ChroniquesNonRevenus.Calculer. Each returned patient is then enriched in a fixed
 * order: beneficiary names and specialty labels from CHIFA first, then local officine data (client
 * record, phones, unsettled instances, follow-up contacts) through DonneesOfficine.Appliquer,
 * whose values overwrite earlier ones. AjouterContactAsync writes the follow-up contacts that a
 * later GetAsync reads back to set each patient's follow-up state.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.ControleMedical;
using DalvoNo.Modules.CHIFA.Historique;
using DalvoNo.Modules.CHIFA.Majoration;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

public class ChroniquesNonRevenusRepository
{
    /// <summary>
    /// Factories rather than contexts: each method creates and disposes its own context, so the
    /// repository keeps no connection open between calls.
    /// </summary>
    private readonly Func<ChifaOfficineContext> _chifa;
    private readonly Func<DbContext> _locale;

    public ChroniquesNonRevenusRepository(Func<ChifaOfficineContext> chifa, Func<DbContext> locale)
    {
        _chifa = chifa ?? throw new ArgumentNullException(nameof(chifa));
        _locale = locale ?? throw new ArgumentNullException(nameof(locale));
    }

    /// <summary>
    /// The lines, the descriptive fields and the last visit dates are all read inside one CHIFA
    /// context, and that context is disposed before the calculation starts; seuilJours is passed
    /// straight to Calculer.
    /// </summary>
    public async Task<List<PatientNonRevenu>> GetAsync(
        DateTime aujourdhui,
        int seuilJours = 60,
        CancellationToken ct = default)
    {
        List<DelivranceChronique> delivrances;
        Dictionary<(string NumAssure, string RangAd), DateTime> passages;
        using (var chifa = _chifa())
        {
            // The inner join with Medicaments keeps only invoice lines whose NumEnr has a matching
            // medicine row; the projection keeps just the fields the calculation needs.
            var q = Delivrances(chifa)
                .Join(
                    chifa.Medicaments.AsNoTracking(),
                    d => d.NumEnr,
                    a => a.NumEnr,
                    (l, a) => new
                    {
                        l.NumEnr,
                        l.NumAssure,
                        l.RangAd,
                        l.DateFact,
                        l.DureeTrait,
                        l.Qte,
                        l.Mont,
                        l.Prescripteur,
                        l.CodeSp
                    });

            var lignesBrutes = await q.ToListAsync(ct);

            var codes = lignesBrutes
                .Select(x => x.NumEnr)
                .Distinct()
                .ToList();

            // Descriptive columns are fetched once, only for codes already seen; a code comes back
            // once per invoice line, so the grouping below keeps the first row per code.
            var fichesListe = await Delivrances(chifa)
                .Where(l => codes.Contains(l.NumEnr))
                .Select(l => new
                {
                    l.NumEnr,
                    l.NomDci,
                    l.NomCom,
                    l.Dosage,
                    l.Unite,
                    l.Forme,
                    l.Conditionnement
                })
                .ToListAsync(ct);

            var fiches = fichesListe
                .GroupBy(l => l.NumEnr)
                .Select(g => g.First())
                .ToDictionary(l => l.NumEnr);

            delivrances = lignesBrutes.Select(l =>
            {
                fiches.TryGetValue(l.NumEnr, out var fiche);

                // Keys are trimmed and a null rank becomes empty so they match the passages, names
                // and officine dictionaries, which normalise keys the same way.
                var numAssure = l.NumAssure.Trim();
                var rang = l.RangAd?.Trim() ?? string.Empty;

                var numEnr = l.NumEnr;

                var dci = GrapheCoPrescription.Noeud(
                fiche?.NomDci, l.NumEnr);

                // With no fiche, or when ComposerDesignation returns null, the designation falls
                // back to the raw NumEnr.
                var designation = (fiche is null ? null
                : HistoriqueConsommationRepository.ComposerDesignation(
                    fiche.NomCom, fiche.Dosage, fiche.Unite, fiche.Forme, fiche.Conditionnement)) ?? l.NumEnr;

                return new DelivranceChronique(
                    numAssure,
                    rang,
                    numEnr,
                    dci,
                    designation,
                    l.DateFact!.Value,
                    (int)l.DureeTrait!.Value,
                    l.Qte,
                    l.Mont,
                    l.Prescripteur,
                    l.CodeSp
                );
            }).ToList();

            // Grouping runs in the database on untrimmed values, so one patient can appear under
            // several raw keys.
            var derniers = await Delivrances(chifa)
                .Where(l => l.DateFact != null)
                .GroupBy(l => new { l.NumAssure, l.RangAd })
                .Select(g => new
                {
                    g.Key.NumAssure,
                    g.Key.RangAd,
                    Dernier = g.Max(l => l.DateFact)
                })
                .ToListAsync(ct);

            // Regrouping on trimmed keys merges those variants: rows for "0123 " and "0123"
            // collapse into one entry that keeps the later of the two dates.
            passages = derniers
                .GroupBy(p => (p.NumAssure.Trim(), p.RangAd?.Trim() ?? string.Empty))
                .ToDictionary(g => g.Key, g => g.Max(p => p.Dernier!.Value));
        }

        var patients = ChroniquesNonRevenus.Calculer(delivrances, passages, aujourdhui, seuilJours);

        // The officine data is loaded once for all distinct insured numbers, not once per patient.
        var s = await LireOfficineAsync(
            patients.Select(p => p.NumAssure).Distinct().ToList(), passages, ct);

        // A second CHIFA context is opened here because the first was disposed at the end of the
        // block above.
        using var chifaNoms = _chifa();
        var noms = await LireNomsAsync(chifaNoms, patients, ct);
        var specialites = await LireSpecialitesAsync(chifaNoms, ct);
        foreach (var p in patients)
        {
            // A Beneficiaire name set here is replaced by the officine client name in Appliquer
            // when a client record exists.
            if (noms.TryGetValue((p.NumAssure, p.Rang), out var nom)) p.Nom = nom;
            if (p.CodeSpecialite != null && specialites.TryGetValue(p.CodeSpecialite, out var sp)) p.Specialite = sp;
            s.Appliquer(p, aujourdhui);
        }

        return patients;
    }

    /// <summary>Ajoute un contact (tentative / RDV) sur un patient chronique.</summary>
    public async Task AjouterContactAsync(
        string numAssure,
        string rang,
        DateTime finTraitement,
        string issue,
        string? note,
        string? auteur,
        CancellationToken ct = default)
    {
        // Trimming comes first, so a whitespace-only note ends up empty and is stored as null;
        // longer notes are cut to 500 characters.
        note = note?.Trim();
        if (note?.Length > 500) note = note[..500];

        using var ctx = _locale();
        ctx.Set<SuiviChroniqueSet>().Add(new SuiviChroniqueSet
        {
            NumAssure = numAssure.Trim(),
            RangAd = rang?.Trim() ?? string.Empty,
            FinTraitement = finTraitement.Date,
            Issue = issue,
            Note = string.IsNullOrEmpty(note) ? null : note,
            CreeLe = DateTime.Now,
            Auteur = auteur
        });
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Lit les dossiers officine des assurés (client, téléphones, instances en attente) dans Chifa,
    /// et les contacts de suivi dans la base locale.
    /// </summary>
    private async Task<DonneesOfficine> LireOfficineAsync(
        List<string> nss, Dictionary<(string NumAssure, string RangAd), DateTime> passages, CancellationToken ct)
    {
        var donnees = new DonneesOfficine();
        using var locale = _locale();

        // Every query in this method goes through the local context.
        var clients = await locale.Set<ClientSet>().AsNoTracking()
            .Where(c => nss.Contains(c.NSS))
            .Select(c => new
            {
                c.Id,
                NumAssure = c.NSS,
                RangAd = c.Rang,
                c.Nom,
                c.Prenom,
                c.DateNaissance,
                c.Adresse,
                c.Telephone,
                Credit = c.Solde,
                c.Actif
            })
            .ToListAsync(ct);

        // Active clients sort before inactive ones, then by Id, so for each key the first record
        // kept is the active one with the lowest Id.
        var ordonnes = clients
            .OrderBy(c => !c.Actif ? 1 : 0)
            .ThenBy(c => c.Id)
            .ToList();

        var clientIds = new Dictionary<(string NumAssure, string RangAd), int>();
        foreach (var c in ordonnes)
        {
            var cle = (c.NumAssure.Trim(), c.RangAd?.Trim() ?? string.Empty);
            // Later records for the same trimmed key are skipped, which leaves one fiche and one
            // client Id per key.
            if (donnees.Fiches.ContainsKey(cle))
                continue;

            donnees.Fiches[cle] = new FicheOfficine(
                c.Id,
                $"{c.Nom} {c.Prenom}".Trim(),
                c.DateNaissance,
                c.Adresse,
                c.Credit);
            clientIds[cle] = c.Id;
        }

        // Phones are grouped by insured number only, across all ranks and in the same order, so
        // ChoisirTelephone can fall back to another rank's number.
        foreach (var c in ordonnes.Where(c => !string.IsNullOrWhiteSpace(c.Telephone)))
        {
            var numAssure = c.NumAssure.Trim();
            if (!donnees.Telephones.TryGetValue(numAssure, out var tels))
                donnees.Telephones[numAssure] = tels = [];
            tels.Add(new AvisControleMedicalRepository.FicheTelephone(
                numAssure, c.RangAd?.Trim() ?? string.Empty, $"{c.Nom} {c.Prenom}".Trim(), c.Telephone!.Trim(), c.Id));
        }

        var ids = clientIds.Values.Distinct().ToList();
        // When no client matched, the instance query is skipped and Instances stays empty.
        if (ids.Count > 0)
        {
            var instancesBrutes = await locale.Set<SortieVenteChifaSet>().AsNoTracking()
                .Where(i => i.IsInstance && !i.IsInstanceReglee && ids.Contains(i.ClientSetId!.Value))
                .Select(i => i.ClientSetId!.Value)
                .ToListAsync(ct);

            // This is the reverse map from client Id to key, used to turn each unsettled sale back
            // into an (assuré, rang) key.
            var parClient = clientIds.ToDictionary(kv => kv.Value, kv => kv.Key);
            foreach (var id in instancesBrutes.Distinct())
            {
                if (parClient.TryGetValue(id, out var cle))
                    donnees.Instances.Add(cle);
            }
        }

        // Contacts are sorted by creation time; GroupBy keeps that order, so each patient's list
        // runs oldest first.
        var contactsLocaux = await locale
            .Set<SuiviChroniqueSet>().AsNoTracking()
            .Where(s => nss.Contains(s.NumAssure))
            .OrderBy(s => s.CreeLe)
            .Select(s => new
            {
                s.NumAssure,
                s.RangAd,
                s.Issue,
                s.Note,
                s.CreeLe,
                s.FinTraitement,
                s.Auteur
            })
            .ToListAsync(ct);

        donnees.Contacts = contactsLocaux
            .GroupBy(c => (c.NumAssure, c.RangAd))
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<ContactChronique>)g.Select(c => new ContactChronique(
                    c.Issue, c.Note, c.CreeLe, c.FinTraitement, c.Auteur)).ToList());

        return donnees;
    }

    /// <summary>Noms/prénoms officine par assuré — clé (NumAssure, RangAd), comme le reste du programme.</summary>
    private static async Task<Dictionary<(string NumAssure, string RangAd), string>> LireNomsAsync(
        ChifaOfficineContext chifa, List<PatientNonRevenu> patients, CancellationToken ct)
    {
        // Names are looked up only for the insured numbers among the returned patients.
        var nss = patients.Select(p => p.NumAssure).Distinct().ToList();
        try
        {
            var brutes = await chifa.Set<Beneficiaire>().AsNoTracking()
                .Where(b => nss.Contains(b.NumAssure))
                .Select(b => new { b.NumAssure, b.RangAd, b.Nom, b.Prenom })
                .ToListAsync(ct);
            return brutes
                .GroupBy(b => (NumAssure: b.NumAssure.Trim(), RangAd: b.RangAd.Trim()))
                .ToDictionary(g => g.Key, g => $"{g.First().Nom} {g.First().Prenom}".Trim());
        }
        catch (OperationCanceledException) { throw; }
        catch { return []; }
    }

    /// <summary>Libellés de spécialités Chifa par code.</summary>
    private static async Task<Dictionary<string, string>> LireSpecialitesAsync(
        ChifaOfficineContext chifa, CancellationToken ct)
    {
        try
        {
            var brutes = await chifa.Set<Specialite>().AsNoTracking()
                .Select(s => new { s.CodeSp, s.Libelle })
                .ToListAsync(ct);
            // Codes are trimmed and the first label per code wins; a null label is stored as a
            // null value.
            return brutes
                .GroupBy(s => s.CodeSp.Trim())
                .ToDictionary(g => g.Key, g => g.First().Libelle?.Trim());
        }
        catch (OperationCanceledException) { throw; }
        catch { return []; }
    }

    /// <summary>Lignes des factures CHIFA avec la facture et le médicament délivré.</summary>
    private static IQueryable<Delivrance> Delivrances(ChifaOfficineContext chifa) =>
        chifa.DetailFacts.AsNoTracking().Select(d => new Delivrance
        {
            NumEnr = d.NumEnr, NumAssure = d.NumFactNavigation.NumAssure, RangAd = d.NumFactNavigation.RangAd,
            DateFact = d.NumFactNavigation.DateFact, DureeTrait = d.DureeTrait, Qte = d.Qte, Mont = d.Mont,
            Prescripteur = d.NumFactNavigation.Prescripteur, CodeSp = d.NumFactNavigation.CodeSp,
            NomDci = d.MedicamentNavigation.NomDci, NomCom = d.MedicamentNavigation.NomCom, Dosage = d.MedicamentNavigation.Dosage,
            Unite = d.MedicamentNavigation.Unite, Forme = d.MedicamentNavigation.Forme.Libelle, Conditionnement = d.MedicamentNavigation.Conditionnement
        });

    /// <summary>
    /// This is a mutable shape that EF can translate inside the projection; it is only used within
    /// queries in this class.
    /// </summary>
    private sealed class Delivrance
    {
        public string NumEnr { get; init; } = "";
        public string NumAssure { get; init; } = "";
        public string? RangAd { get; init; }
        public DateTime? DateFact { get; init; }
        public decimal? DureeTrait { get; init; }
        public decimal Qte { get; init; }
        public decimal Mont { get; init; }
        public string? Prescripteur { get; init; }
        public string? CodeSp { get; init; }
        public string? NomDci { get; init; }
        public string? NomCom { get; init; }
        public string? Dosage { get; init; }
        public string? Unite { get; init; }
        public string? Forme { get; init; }
        public string? Conditionnement { get; init; }
    }

    private sealed record FicheOfficine(int Id, string Nom, string DateNaissance, string Adresse, decimal Credit);

    /// <summary>Données officine reportées sur chaque patient : dossier, téléphones, instances et contacts.</summary>
    private sealed class DonneesOfficine
    {
        public Dictionary<(string NumAssure, string RangAd), FicheOfficine> Fiches { get; } = [];
        public Dictionary<string, List<AvisControleMedicalRepository.FicheTelephone>> Telephones { get; } = [];
        /// <summary>
        /// Holds the same (assuré, rang) keys as Fiches, one for each client that has at least one
        /// unsettled instance.
        /// </summary>
        public HashSet<(string NumEnr, string RangAd)> Instances { get; } = [];
        public Dictionary<(string NumAssure, string RangAd), IReadOnlyList<ContactChronique>> Contacts { get; set; } = [];

        /// <summary>
        /// Each part is applied only when its key is found, so missing data leaves the patient's
        /// earlier values in place.
        /// </summary>
        public void Appliquer(PatientNonRevenu p, DateTime aujourdhui)
        {
            var cle = (p.NumAssure, p.Rang);

            if (Fiches.TryGetValue(cle, out var c))
            {
                p.ClientId = c.Id;
                p.Nom = c.Nom;
                // Age is derived from the stored birth-date string as of aujourdhui, not as of the
                // current clock.
                p.Age = ControleInsulineCnas.AgeEnAnnees(c.DateNaissance, aujourdhui);
                p.Adresse = c.Adresse;
                p.Credit = c.Credit;
            }

            if (Telephones.TryGetValue(p.NumAssure, out var tels))
            {
                var (t, de) = AvisControleMedicalRepository.ChoisirTelephone(tels, p.Rang);
                p.Telephone = t;
                p.TelephoneDe = de;
            }

            // This overrides whatever Situation the calculation assigned.
            if (Instances.Contains(cle))
                p.Situation = SituationChronique.InstanceEnAttente;

            if (Contacts.TryGetValue(cle, out var ct))
                p.Contacts = ct;

            // The state is recomputed last, from any contacts found here, or from the patient's
            // existing Contacts when none were found, and from FinCouverture.
            p.EtatSuivi = SuiviChronique.Etat(p.Contacts, p.FinCouverture, aujourdhui);
        }
    }
}
