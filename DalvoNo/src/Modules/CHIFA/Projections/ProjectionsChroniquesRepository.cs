/*
 * Forecasts chronic-treatment renewals from CHIFA invoice lines. Each line whose duration meets a
 * threshold gives a predicted end date (invoice date plus duration), and only the newest line per
 * beneficiary and product is kept. GetProjectionsAsync pivots these ends into per-patient and
 * per-product counts for the current and next calendar month. It then adds product labels and
 * cardholder names, and phone numbers when a local database factory was given.
 * GetClientsChroniquesDuMoisAsync narrows that result to the current month and ranks it, while
 * GetFinsDeTraitementAsync lists per beneficiary the ends falling inside a date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Projections
{
    /// <summary>
    /// Keeps no per-call state besides the two factories, so one instance can serve repeated
    /// queries.
    /// </summary>
    public class ProjectionsChroniquesRepository
    {
        /// <summary>
        /// Invoked at the start of GetProjectionsAsync and GetFinsDeTraitementAsync to open a
        /// context that the method disposes on exit.
        /// </summary>
        private readonly Func<ChifaOfficineContext> _factory;
        /// <summary>Base de l'officine — pour résoudre les téléphones des bénéficiaires absents des fiches CHIFA.</summary>
        private readonly Func<DbContext>? _dbLocaleFactory;
        public const int SeuilChroniqueJours = 84;   // 12 semaines
        public const int SeuilClientChroniqueJours = 60; // 2 mois

        /// <summary>
        /// A null CHIFA factory throws at construction. The local factory may be omitted, in which
        /// case phone resolution is skipped and patients keep the phone values they already have.
        /// </summary>
        public ProjectionsChroniquesRepository(Func<ChifaOfficineContext> dbContextFactory,
                                               Func<DbContext>? dbLocaleFactory = null)
        {
            _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _dbLocaleFactory = dbLocaleFactory;
        }

        /// <summary>
        /// seuilJours overrides the minimum treatment duration in days; when it is null the 84-day
        /// default applies.
        /// </summary>
        public async Task<ProjectionsResult> GetProjectionsAsync(DateTime asOf, CancellationToken ct = default,
                                                                 int? seuilJours = null)
        {
            using var ctx = _factory();
            // Lignes de factures CHIFA : la durée de traitement est en jours ; la fin prédite = date + durée.
            int seuil = seuilJours ?? SeuilChroniqueJours;
            // With the default of 84 the look-back starts 84 × 7 + 60 = 648 days before asOf, so
            // older invoices are not read.
            var floor = asOf.Date.AddDays(-(seuil * 7 + 60));   // fenêtre de recherche + marge
            var debutMois = new DateTime(asOf.Year, asOf.Month, 1);
            var debutMoisProchain = debutMois.AddMonths(1);
            // finMoisProchain is the first day of the month after next and serves as an exclusive
            // upper bound; for example, asOf 15 March gives 1 March, 1 April and 1 May.
            var finMoisProchain = debutMoisProchain.AddMonths(1);

            // ── Actes chroniques (durée ≥ seuil) ; le plus récent par bénéficiaire + produit
            var rows = await ctx.DetailFacts.AsNoTracking()
                .Where(a => a.DureeTrait >= seuil && a.NumFactNavigation.DateFact >= floor)
                .Select(a => new { a.NumFactNavigation.NumAssure, a.NumFactNavigation.RangAd, a.NumEnr, a.Qte,
                    Duree = a.DureeTrait, Date = a.NumFactNavigation.DateFact })
                .ToListAsync(ct);

            // Grouping runs in memory after the query. Keeping the newest invoice per beneficiary
            // and product means a renewed treatment replaces its older prescription instead of
            // adding a second predicted end.
            var derniers = rows
                .GroupBy(a => new { a.NumAssure, a.RangAd, a.NumEnr })   // 1 ligne par bénéficiaire + produit
                .Select(g => g.OrderByDescending(x => x.Date).First())
                .ToList();

            // ═══════════════════════════════════════ PIVOT PATIENT ⇄ PRODUITS ═══════════════════════════════════════
            var patients = new Dictionary<string, ProjectionPatient>();   // clé numassure|rang
            var produits = new Dictionary<string, ProjectionProduit>();   // clé numenr
            var enrsParPatient = new Dictionary<string, List<string>>();

            foreach (var r in derniers)
            {
                // Lines missing a date, duration or product code cannot yield an end date or a
                // product key, so they are dropped.
                if (r.Date is null || r.Duree is null || r.NumEnr is null) continue;
                // Example: an invoice on 10 January 2026 with 84 days ends on 4 April 2026, which
                // falls in next month when asOf is in March.
                var fin = r.Date.Value.Date.AddDays((double)r.Duree.Value);   // fin de traitement prédite
                // An end earlier in the current month still counts for the current month even if
                // it is before asOf.
                if (fin < debutMois) continue;                                // traitement terminé avant le mois courant
                bool moisCourant = fin < debutMoisProchain;
                // Ends after next month keep the patient and product in the lists and can set the
                // nearest due date, but add to neither month's counters.
                bool moisProchain = !moisCourant && fin < finMoisProchain;

                // The patient key joins NumAssure and RangAd with a pipe, the same format used
                // below to match cardholder names.
                var cle = r.NumAssure + "|" + r.RangAd;
                if (!patients.TryGetValue(cle, out var p))
                    patients[cle] = p = new ProjectionPatient { NumAssure = r.NumAssure, RangAd = r.RangAd };
                if (!enrsParPatient.TryGetValue(cle, out var enrsPatient))
                    enrsParPatient[cle] = enrsPatient = new List<string>();
                // Each product code appears at most once per patient, because derniers already
                // holds one line per beneficiary and product.
                enrsPatient.Add(r.NumEnr);

                if (moisCourant) p.NbProduitsMoisCourant++;
                if (moisProchain) p.NbProduitsMoisProchain++;
                // Keeps the earliest predicted end across the patient's products. It is set on the
                // patient's first line, so every listed patient has one.
                if (!p.ProchaineEcheance.HasValue || fin < p.ProchaineEcheance.Value)
                    p.ProchaineEcheance = fin;

                if (!produits.TryGetValue(r.NumEnr, out var pr))
                    produits[r.NumEnr] = pr = new ProjectionProduit { NumEnr = r.NumEnr };
                // Quantities and patient counts accumulate only for the month the end falls in.
                if (moisCourant) { pr.QteMoisCourant += r.Qte; pr.NbPatientsMoisCourant++; }
                if (moisProchain) { pr.QteMoisProchain += r.Qte; pr.NbPatientsMoisProchain++; }
            }

            var listeProduits = produits.Values.OrderByDescending(p => p.QteTotale).ToList();

            // ── Produits : libellé complet (Nom + Dosage + Forme + Conditionnement)
            var enrs = produits.Keys.ToList();
            var medicaments = await ctx.Medicaments.AsNoTracking()
                .Where(m => enrs.Contains(m.NumEnr))
                .Select(m => new { m.NumEnr, m.NomCom, m.Dosage, Forme = m.Forme.Libelle, m.Conditionnement })
                .ToListAsync(ct);
            // When several medicine rows share a NumEnr, only the first one returned supplies the
            // label.
            var nomByEnr = new Dictionary<string, string>();
            foreach (var m in medicaments)
                if (!nomByEnr.ContainsKey(m.NumEnr))
                    nomByEnr[m.NumEnr] = NomComplet(m.NomCom, m.Dosage, m.Forme, m.Conditionnement);
            // Falls back to the raw product code when no medicine row matches or its label is
            // blank.
            string nomDe(string e) => nomByEnr.TryGetValue(e, out var n) && !string.IsNullOrWhiteSpace(n) ? n : e;

            foreach (var pr in listeProduits) pr.Nom = nomDe(pr.NumEnr);
            foreach (var (cle, liste) in enrsParPatient)
            {
                // The patient's product list keeps the order in which the lines were met, mapped
                // to labels.
                patients[cle].ProduitsListe = liste.Select(nomDe).ToList();
                patients[cle].Produits = string.Join(", ", patients[cle].ProduitsListe);
            }

            // ── Patients (nom/prénom des cartes CHIFA via NumAssure)
            var nums = patients.Values.Select(p => p.NumAssure).Where(n => n != null).Distinct().ToList();
            // Cards are fetched by NumAssure only. The rank is matched afterwards through the
            // composite key, and the first card per key supplies the name.
            var cartes = await ctx.Beneficiaires.AsNoTracking()
                .Where(c => nums.Contains(c.NumAssure))
                .Select(c => new { c.NumAssure, c.RangAd, c.Nom, c.Prenom })
                .ToListAsync(ct);
            var nomsPatients = cartes
                .GroupBy(b => b.NumAssure + "|" + b.RangAd)
                .ToDictionary(g => g.Key, g => (g.First().Nom + " " + g.First().Prenom).Trim());
            // Patients without a matching card, or whose card name is blank, keep the Nom they
            // were created with.
            foreach (var (cle, p) in patients)
                if (nomsPatients.TryGetValue(cle, out var nn) && !string.IsNullOrWhiteSpace(nn))
                    p.Nom = nn;

            // fiches CHIFA sans téléphone → lookup base locale
            await ResoudreTelephonesAsync(patients.Values, ct);

            // Sorts by nearest due date first, then by larger product count.
            var listePatients = patients.Values
                .OrderBy(p => p.ProchaineEcheance ?? DateTime.MaxValue)   // proche échéance d'abord
                .ThenByDescending(p => p.NbProduitsTotal)
                .ToList();

            return new ProjectionsResult
            {
                MoisCourantLabel = MoisLabel(debutMois),
                MoisProchainLabel = MoisLabel(debutMoisProchain),
                TotalCourant = listeProduits.Sum(p => p.QteMoisCourant),
                TotalProchain = listeProduits.Sum(p => p.QteMoisProchain),
                NbPatients = listePatients.Count,
                NbProduits = listeProduits.Count,
                Patients = listePatients,
                Produits = listeProduits,
            };
        }

        /// <summary>
        /// "Clients Chroniques du mois" = bénéficiaire avec ≥1 produit à reprendre ce mois (NbProduitsMoisCourant > 0),
        /// produits limités à ceux dont une quantité est à servir ce mois.
        /// </summary>
        public async Task<ProjectionsResult> GetClientsChroniquesDuMoisAsync(DateTime asOf, int seuilJours = SeuilClientChroniqueJours,
                                                                             CancellationToken ct = default)
        {
            // The base projection runs with the 60-day default, whose look-back is 60 × 7 + 60 =
            // 480 days.
            var res = await GetProjectionsAsync(asOf, ct, seuilJours);

            // Only patients with at least one end in the current month remain. Each patient's own
            // product list is left as GetProjectionsAsync built it, including products due later.
            res.Patients = res.Patients.Where(p => p.NbProduitsMoisCourant > 0)
                .OrderBy(p => p.ProchaineEcheance ?? DateTime.MaxValue).ToList();   // proche échéance d'abord
            // Ranks are 1-based and follow the sort just applied.
            int rang = 1; foreach (var p in res.Patients) p.Rang = rang++;

            // TotalCourant and TotalProchain are not recomputed after this filtering.
            res.Produits = res.Produits.Where(p => p.QteMoisCourant > 0).OrderByDescending(p => p.QteMoisCourant).ToList();
            rang = 1; foreach (var p in res.Produits) p.Rang = rang++;

            res.NbPatients = res.Patients.Count;
            res.NbProduits = res.Produits.Count;
            return res;
        }

        /// <summary>
        /// Traitements chroniques dont la fin prédite (date + durée) tombe entre <paramref name="du"/> et <paramref name="au"/> :
        /// 1 ligne par bénéficiaire, avec la première fin, le dernier acte et les produits concernés.
        /// </summary>
        public async Task<List<FinTraitementChronique>> GetFinsDeTraitementAsync(DateTime du, DateTime au,
            int seuilJours = SeuilClientChroniqueJours, CancellationToken ct = default)
        {
            using var ctx = _factory();
            // The look-back is measured from du; for example, du 1 March with 60 days reads
            // invoices from 480 days earlier up to au.
            var floor = du.Date.AddDays(-(seuilJours * 7 + 60));   // fenêtre de recherche + marge

            // In the database, comparisons against a null duration or date do not match. Every
            // returned row therefore has both values, which the null-forgiving accesses below rely
            // on.
            var rows = await ctx.DetailFacts.AsNoTracking()
                .Where(a => a.DureeTrait >= seuilJours && a.NumFactNavigation.DateFact >= floor && a.NumFactNavigation.DateFact <= au.Date)
                .Select(a => new { a.NumFactNavigation.NumAssure, a.NumFactNavigation.RangAd, a.NumEnr,
                    Duree = a.DureeTrait, Date = a.NumFactNavigation.DateFact })
                .ToListAsync(ct);

            // RangAd is trimmed so that ranks stored with padding group together and match the
            // trimmed card keys below.
            var fins = rows
                .GroupBy(a => new { a.NumAssure, RangAd = a.RangAd?.Trim(), a.NumEnr })
                .Select(g => g.OrderByDescending(x => x.Date).First())   // dernier acte par bénéficiaire + produit
                .Select(a => new { a.NumAssure, Rang = a.RangAd?.Trim(), a.NumEnr, a.Date,
                    Fin = a.Date!.Value.Date.AddDays((double)a.Duree!.Value) })
                .Where(a => a.Fin >= du.Date && a.Fin <= au.Date)       // fin de traitement DANS la période
                .ToList();

            // An empty result returns early, skipping the name and card queries.
            if (fins.Count == 0) return new List<FinTraitementChronique>();

            var enrs = fins.Select(f => f.NumEnr).Distinct().ToList();
            var medicaments = await ctx.Medicaments.AsNoTracking()
                .Where(m => enrs.Contains(m.NumEnr))
                .Select(m => new { m.NumEnr, m.NomCom, m.Dosage, Forme = m.Forme.Libelle, m.Conditionnement })
                .ToListAsync(ct);
            var noms = medicaments
                .GroupBy(m => m.NumEnr)
                .ToDictionary(g => g.Key, g => NomComplet(g.First().NomCom, g.First().Dosage, g.First().Forme, g.First().Conditionnement));

            var assures = fins.Select(f => f.NumAssure).Distinct().ToList();
            var cartes = await ctx.Beneficiaires.AsNoTracking()
                .Where(p => assures.Contains(p.NumAssure))
                .Select(p => new { p.NumAssure, p.RangAd, p.Nom, p.Prenom })
                .ToListAsync(ct);
            var nomsPatients = cartes
                .GroupBy(b => b.NumAssure + "|" + b.RangAd?.Trim())
                .ToDictionary(g => g.Key, g => (g.First().Nom + " " + g.First().Prenom).Trim());

            // One entry per beneficiary, holding the name or null, the earliest end and the latest
            // invoice date. Its product labels are ordered by end, with duplicates removed, and
            // fall back to the code when no label exists. Entries are sorted by earliest end.
            var result = fins
                .GroupBy(f => (f.NumAssure, f.Rang))                     // 1 ligne par bénéficiaire (produits regroupés)
                .Select(g => new FinTraitementChronique(g.Key.NumAssure, g.Key.Rang,
                    nomsPatients.TryGetValue(g.Key.NumAssure + "|" + g.Key.Rang, out var nn)
                        && !string.IsNullOrWhiteSpace(nn) ? nn : null,
                    g.Min(x => x.Fin),                                   // 1re fin de traitement
                    g.Max(x => x.Date!.Value),                           // dernier acte
                    g.OrderBy(x => x.Fin)
                        .Select(x => noms.TryGetValue(x.NumEnr, out var na) && !string.IsNullOrWhiteSpace(na) ? na : x.NumEnr)
                        .Distinct().ToList()))
                .OrderBy(f => f.Fin).ToList();
            return result;
        }

        // ── Téléphone bénéficiaire : fiches CHIFA d'abord, repli base LOCALE ──
        private async Task ResoudreTelephonesAsync(IEnumerable<ProjectionPatient> patients, CancellationToken ct)
        {
            // Without a local database factory, patients keep their current phone values.
            if (_dbLocaleFactory is null) return;
            // Materialised because the sequence is read twice: once to build lookup keys and once
            // to apply the results.
            var liste = patients.ToList();
            var map = await TelephonesBeneficiaires.ResoudreAsync(_dbLocaleFactory,
                liste.Select(p => (p.NumAssure, p.RangAd)), ct);
            if (map.Count == 0) return;
            // Lookups must use TelephonesBeneficiaires.Cle so that keys match the format of the
            // returned map.
            foreach (var p in liste)
                if (map.TryGetValue(TelephonesBeneficiaires.Cle(p.NumAssure, p.RangAd), out var t))
                { p.Telephone = t.Numero; p.TelephoneFamille = t.DeLaFamille; }
        }

        // Libellé = Nom + Dosage + Forme + Conditionnement (ex. "ABILIFY 10 mg COMPRIME Boite 30 cp")
        private static string NomComplet(string? nom, string? dosage, string? forme, string? cond) =>
            string.Join(" ", new[] { nom, dosage, forme, cond }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));

        // Libellé de mois lisible (ex. "Janvier 2026")
        private static readonly string[] MoisFr = { "Janvier", "Février", "Mars", "Avril", "Mai", "Juin",
            "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre" };
        /// <summary>
        /// Month numbers 1–12 map to array positions 0–11. The year is formatted with the invariant
        /// culture, so its digits do not depend on the machine's culture.
        /// </summary>
        private static string MoisLabel(DateTime d) => MoisFr[d.Month - 1] + " " + d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
