using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Historique
{
    /// <summary>
    /// Lit le journal d'une sortie et le compose a la demande (menu « Historique
    /// d'une vente »). C'est l'<em>adaptateur</em> de
    /// <see cref="HistoriqueVente"/> : requête → champs déjà fins et rabattus sur
    /// l'employé, calcul → compositeur pur.
    /// </summary>
    /// <remarks>
    /// Pas un <c>Repository&lt;&gt;</c> : il ne lit pas l'entité seule, il compose
    /// une fiche à plusieurs tables (sortie, employés, motifs, articles).
    /// </remarks>
    public sealed class SortieEvenementsRepository
    {
        // Usine de contexte : l'appelant ne porte aucune connaissance du contexte.
        private readonly Func<AppDbContext> _contextFactory;

        /// <summary>
        /// The parameterless constructor builds a plain AppDbContext on each call; the other
        /// overload lets a caller supply its own factory.
        /// </summary>
        public SortieEvenementsRepository() : this(() => new AppDbContext()) { }

        public SortieEvenementsRepository(Func<AppDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// L'historique composé de la sortie. Les éventuels trous de l'audit
        /// ressortent dans <see cref="GroupeHistorique.Lacune"/>.
        /// </summary>
        public async Task<List<GroupeHistorique>?> HistoriqueAsync(
            int sortieId, CancellationToken ct = default)
        {
            // A non-positive id can name no sale, so an empty history is returned without opening
            // a context.
            if (sortieId <= 0) return new List<GroupeHistorique>();

            // A fresh context per call, disposed at the end of the method; nothing is shared
            // between calls.
            await using var db = _contextFactory();
            // The names dictionary only holds employees cited in the journal or as creator, so the
            // lookup lambda returns null for anyone else.
            var (fiche, journal, noms) = await LireAsync(db, sortieId, ct);
            // Pas d'employé nommé pour cet identifiant : le compositeur reçoit null.
            return HistoriqueVente.Composer(
                journal, fiche, id => noms.TryGetValue(id, out var nom) ? nom : null);
        }

        /// <summary>
        /// L'<em>aperçu</em> de la facture (volet « Historique de la vente » de
        /// l'écran d'encaissement CHIFA) : les données de la facture, les lignes,
        /// puis les derniers moments de l'historique.
        /// <c>null</c> si la facture n'existe pas.
        /// </summary>
        /// <remarks>
        /// Se borne exprès aux <paramref name="maxMoments"/> premiers moments de
        /// l'historique composé : la liste de l'écran n'a pas vocation à les dérouler
        /// tous. Le reste est compté dans
        /// <see cref="ApercuVenteChifa.NbMomentsMasques"/> pour le dire sans le
        /// montrer.
        /// </remarks>
        public async Task<ApercuVenteChifa?> ApercuVenteChifaAsync(
            int sortieId, int maxMoments = 5, CancellationToken ct = default)
        {
            // Same guard as above, but here a missing invoice is reported as null rather than an
            // empty result.
            if (sortieId <= 0) return null;

            await using var db = _contextFactory();

            // Projection plate tirée de <see cref="SortieVenteChifaSet"/> seule : on
            // ne ramène pas les lignes (chargées séparément ci-dessous, et seulement
            // quand la facture existe). Le client passe par la navigation.
            var entete = await db.SortieVenteChifaSets.AsNoTracking()
                .Where(s => s.Id == sortieId)
                .Select(s => new
                {
                    s.Id, s.Date, s.CreatedAt, s.CreatedBy,
                    s.NumeroFacture, s.DateSignature, s.DatePrevueSignature,
                    s.IsInstance, s.IsInstanceReglee, s.ReliquatDeSortieId, s.MotifsInstance,
                    s.IsDepannage, s.IsManqueCachetHopital, s.IsManqueCachetMedecin,
                    s.HasRature, s.IsControleMedical,
                    s.TotalSortie, s.TotalNet, s.TotalTrAssure, s.TotalNonRembourse,
                    s.Versement, s.MontantTPE, s.IsRejected, s.MotifRejet,
                    Client = s.ClientSet != null
                        ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
                    Nss = s.ClientSet != null ? s.ClientSet.NSS : null,
                    Rang = s.ClientSet != null ? s.ClientSet.Rang : null,
                })
                .FirstOrDefaultAsync(ct);
            // A missing sale yields null before any line or journal query runs, so the preview
            // costs one round trip in that case.
            if (entete == null) return null;

            // Le nom de produit passe par <see cref="LigneEntreesSet"/> : l'adresse
            // de l'article au sein du lot.
            var lignes = await db.LigneSortieChifas.AsNoTracking()
                .Where(l => l.SortieId == sortieId)
                .OrderBy(l => l.Id)
                .Select(l => new LigneApercuVente
                {
                    Produit = l.LigneEntreesSet != null && l.LigneEntreesSet.Produit != null
                        ? l.LigneEntreesSet.Produit.NomCommercial : null,
                    // Le lien conservé : ce qui relie la ligne à son entrée.
                    LigneEntreeId = l.LigneEntreesId,
                    ProduitId = l.LigneEntreesSet != null
                        ? l.LigneEntreesSet.ProduitId : Guid.Empty,
                    Lot = l.Lot ?? (l.LigneEntreesSet != null ? l.LigneEntreesSet.Lot : null),
                    CodeBarre = l.LigneEntreesSet != null ? l.LigneEntreesSet.CodeBarre : null,
                    Expiration = l.Expiration
                        ?? (l.LigneEntreesSet != null ? l.LigneEntreesSet.Expiration : null),
                    Qte = l.Qte,
                    Total = l.TotalVente,
                    PartCaisse = l.MontantPS,
                    PartAssure = l.MtAssure,
                    Rembourse = l.IsRembourse,
                    Rejetee = l.IsRejected,
                })
                .ToListAsync(ct);

            // The header and the fiche read the same row twice; the fiche feeds the composer,
            // while the header feeds the preview fields with the client's name, NSS and rank that
            // the fiche does not carry.
            var (fiche, journal, noms) = await LireAsync(db, sortieId, ct);
            var historique = HistoriqueVente.Composer(journal, fiche,
                id => noms.TryGetValue(id, out var nom) ? nom : null);

            // Each set flag adds a fixed label and unset ones drop out as null; the survivors are
            // joined with ", " below, giving an empty string when no flag is set.
            var motifs = new[]
            {
                entete.IsDepannage ? "Dépannage" : null,
                entete.IsManqueCachetMedecin ? "Manque le cachet du médecin" : null,
                entete.IsManqueCachetHopital ? "Manque le cachet de l'hôpital" : null,
                entete.HasRature ? "Rature" : null,
                entete.IsControleMedical ? "Contrôle médical" : null,
            }.Where(m => m != null);

            // CreatedAt is only trusted when later than year 1 of the calendar; a default DateTime
            // (MinValue) means no entry time was stored, so the sale's own Date stands in for the
            // entry moment.
            var quand = entete.CreatedAt > DateTime.MinValue.AddYears(1)
                ? entete.CreatedAt : (DateTime?)entete.Date;

            // Créateur enregistré → son nom, ou son matricule s'il n'a pas de fiche ;
            // sans créateur mais avec une date de saisie connue → « Titulaire » ;
            // sinon rien.
            string? operateur = null;
            // Three cases: a recorded creator id gives the name from the journal lookup, or
            // "Employé n° {id}" when no employee record matched; no creator but a real CreatedAt
            // gives "Titulaire"; neither leaves the operator null.
            if (entete.CreatedBy is int operateurId)
                operateur = noms.TryGetValue(operateurId, out var n) ? n : $"Employé n° {operateurId}";
            else if (entete.CreatedAt > DateTime.MinValue.AddYears(1))
                operateur = "Titulaire";

            // PartCaisse is derived as TotalSortie minus TotalTrAssure: with a total of 1 000 and
            // an insured share of 700, the counter's share is 300.
            var apercu = new ApercuVenteChifa
            {
                Id = entete.Id,
                Client = string.IsNullOrWhiteSpace(entete.Client) ? "Comptoir" : entete.Client.Trim(),
                Nss = entete.Nss,
                Rang = entete.Rang,
                NumeroFacture = entete.NumeroFacture,
                DateSaisie = quand.Value,
                DateSignature = entete.DateSignature,
                DatePrevueSignature = entete.DatePrevueSignature,
                EtaitInstance = entete.IsInstance,
                EnAttente = entete.IsInstance && !entete.IsInstanceReglee,
                ReliquatDe = entete.ReliquatDeSortieId,
                Motifs = string.Join(", ", motifs),
                MotifLibre = string.IsNullOrWhiteSpace(entete.MotifsInstance)
                    ? null : HistoriqueVente.NouveauMotif(null, entete.MotifsInstance),
                // Dérivé du créateur enregistré.
                CreePar = operateur,
                Total = entete.TotalSortie,
                PartCaisse = entete.TotalSortie - entete.TotalTrAssure,
                PartAssure = entete.TotalTrAssure,
                NonRembourse = entete.TotalNonRembourse,
                Verse = entete.Versement,
                VerseCarte = entete.MontantTPE,
                Rejetee = entete.IsRejected,
                MotifRejet = entete.MotifRejet,
                Lignes = lignes,
                Historique = historique
                    .Take(maxMoments).ToList(),
                // L'histoire complète est composée, on n'en montre qu'une partie :
                // l'aperçu le dit, il ne la déroule pas.
                NbMomentsMasques = Math.Max(0, historique.Count - maxMoments),
            };
            // Historique holds at most maxMoments items; with 8 composed moments and maxMoments 5,
            // 5 are shown and NbMomentsMasques is 3. A maxMoments at or below zero shows none and
            // counts all as hidden.
            return apercu;
        }

        /// <summary>Le dossier et son journal, lus au même endroit (les deux vues
        /// ci-dessus en usent) : le dossier, le journal, et les noms d'employés du journal.
        /// Les trous de traçabilité (<see cref="GroupeHistorique.Lacune"/>) ressortent
        /// à la composition (<see cref="HistoriqueVente.Composer"/>).</summary>
        private static async Task
            <(FicheHistoriqueVente Fiche,
              List<SortieEvenementSet> Journal,
              Dictionary<int, string> Noms)>
        LireAsync(AppDbContext db, int sortieId, CancellationToken ct)
        {
            // Fiche de la vente pour compléter le journal.
            var fiche = await db.SortieVenteChifaSets.AsNoTracking()
                .Where(s => s.Id == sortieId)
                .Select(s => new FicheHistoriqueVente
                {
                    Id = s.Id, Nature = nameof(SortieVenteChifaSet), DateVente = s.Date,
                    CreatedAt = s.CreatedAt, CreatedBy = s.CreatedBy,
                    LastModifiedAt = s.LastModifiedAt, LastModifiedBy = s.LastModifiedBy,
                    NumeroFacture = s.NumeroFacture, DateSignature = s.DateSignature,
                    IsInstance = s.IsInstance, IsInstanceReglee = s.IsInstanceReglee,
                    TotalNet = s.TotalNet, ReliquatDeSortieId = s.ReliquatDeSortieId,
                })
                .FirstOrDefaultAsync(ct);
            // When the sale is missing, the fiche is null but the journal and names come back as
            // empty collections, so callers can index them without null checks.
            if (fiche == null) return (null, new List<SortieEvenementSet>(), new Dictionary<int, string>());

            // Le journal seul : les entrées sont décrites par l'en-tête voisin.
            var journal = await db.SortieEvenements.AsNoTracking()
                .Where(e => e.SortieId == sortieId)
                .OrderBy(e => e.Date).ToListAsync(ct);

            // Les noms des employés du journal : ils sont cités par leur nom.
            // Un matricule sans fiche reste sans nom, rien n'est inventé.
            var ids = new HashSet<int>(journal
                .Where(e => e.EmployeId.HasValue)
                .Select(e => e.EmployeId.Value));
            // The creator is added to the looked-up ids even when the journal never cites them, so
            // the operator line above can be named from the same dictionary without a second
            // query.
            if (fiche.CreatedBy is int indiceCreation) ids.Add(indiceCreation);

            // With no id to look up, the employee query is skipped and an empty dictionary is
            // returned, so callers always get a non-null map.
            var noms = ids.Count == 0
                ? new Dictionary<int, string>()
                : (await db.Set<EmployeSet>().AsNoTracking()
                    .Where(e => ids.Contains(e.Id))
                    .Select(e => new { e.Id, e.Nom, e.Prenom })
                    .ToListAsync(ct))
                    .ToDictionary(e => e.Id,
                        e => (e.Nom + " " + e.Prenom).Trim());

            // Names are "Nom Prenom" trimmed, so a blank first or last name leaves no stray space.
            return (fiche, journal, noms);
        }
    }
}
