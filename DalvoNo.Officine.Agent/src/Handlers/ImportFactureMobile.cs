/*
 * Converts supplier-invoice import results into the mobile contract and converts the app's answers
 * back. Projeter builds the analysis sent to the app from the saved entry, the per-line reviews,
 * the matching result and the raw parse, and uses Ligne, Notes and Totaux along the way. Rejet
 * builds the failure answer. Construire rebuilds an entry from the lines the operator validated,
 * and LignesValidees pairs those lines with the saved ones for learning. Rechercher offers manual
 * catalogue search on names cleaned by Normaliser. All members are static and keep no state beyond
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;
using DalvoNo.Portal.Contracts.Mobile;
using TypeBonusModel = DalvoNo.Models.TypeBonus;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// Projections entre l'import de factures fournisseurs et le contrat mobile : chaque revue
    /// du rapprochement (<see cref="LigneReview"/>) est rendue en champs à plat, avec le nom commercial.
    /// <para>Aucune logique métier d'import n'est recopiée ici : ce ne sont que des projections.</para>
    /// </summary>
    public static class ImportFactureMobile
    {
        /// <summary>
        /// Invariant culture keeps the yyyy-MM-dd formatting and the date parsing below independent
        /// of the server's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Nombre maximal de candidats proposés par ligne.</summary>
        public const int MaxCandidats = 8;

        /// <summary>Recherche manuelle d'un produit : borne plus large qu'à l'analyse.</summary>
        public const int MaxRecherche = 50;

        public const string ConsigneShp =
            "touchez la ligne pour la raison, choisissez la bonne valeur.";

        /// <summary>
        /// Statut de reconnaissance rendu à l'app mobile. <see cref="LigneReview.ParApprentissage"/> distingue
        /// une reconnaissance acquise par le libellé appris.
        /// </summary>
        public static string Statut(LigneReview r) => r.Status switch
        {
            MatchStatus.Matched when r.ParApprentissage => "appris",
            MatchStatus.Matched => "reconnu",
            MatchStatus.Ambiguous => "ambigu",
            _ => "inconnu",
        };

        /// <summary>Type de pièce : « BL » pour un bon de livraison, « Facture » sinon.</summary>
        public static string TypePiece(TypeEntree t) => t == TypeEntree.BL ? "BL" : "Facture";

        /// <summary>Analyse prête à retourner à l'application mobile.</summary>
        public static FactureAnalyseDto Projeter(
            EntreeFournisseurSet entree,
            IReadOnlyList<LigneReview> revues,
            AnalyseFactureImport.ResultatAppariement appariement,
            InvoiceParseResult lu,
            bool ordreRetabli,
            string notesControle,
            string doublon,
            IReadOnlyList<FournisseurLite> fournisseurs,
            IReadOnlyList<DepotImportDto> depots,
            DateTime? echeance,
            QuotaIaMobileDto quota)
        {
            // Supplier resolution and its learned flag come from the matched invoice, while
            // identifiers, number, dates and totals come from the saved entry.
            MatchedInvoice mf = appariement.Facture;
            // An empty supplier Guid is sent as null so the app shows no supplier. The depot is
            // the first saved line's depot, otherwise the principal depot, otherwise 0. For
            // example, an entry with no lines and no principal depot gives 0.
            var entete = new EnTeteFactureAnalyseeDto(
                entree.FournisseurId == Guid.Empty ? null : entree.FournisseurId,
                mf.Fournisseur.Resolved?.Nom,
                NullSiVide(lu.Fournisseur?.Nom),
                mf.Fournisseur.ParApprentissage,
                entree.Numero ?? string.Empty,
                entree.DateEntree,
                TypePiece(entree.TypeEntree),
                entree.IsRemiseGlobal,
                entree.TotalRemiseGlobal,
                echeance,
                entree.TotalNetFacture,
                entree.LigneEntrees.FirstOrDefault()?.DepotSetId
                    ?? depots.FirstOrDefault(d => d.Principal)?.Id ?? 0);
            // The index is the position in revues and serves as the line identifier, so the order
            // of revues fixes each line's index.
            var lignes = revues.Select((r, i) => Ligne(r, i)).ToList();
            // Raw header values as read from the document; NullSiVide turns blank strings into
            // null and trims the rest.
            var lecture = new LectureFactureDto(
                NullSiVide(lu.Fournisseur?.Nom), NullSiVide(lu.Numero), NullSiVide(lu.DateEntree),
                NullSiVide(lu.TypeEntree), lu.IsRemiseGlobale, lu.TotalRemise, lu.TotalNet,
                lu.TotalPpa, lu.TotalShp);
            // Conformity of totals is only evaluated when totals were printed on the document;
            // otherwise it stays null rather than false. Suppliers are sorted by name, ignoring
            // case, under the current culture.
            return new FactureAnalyseDto(
                true, null, entete, lignes, lecture,
                Totaux(entree, lu.LigneEntrees),
                AnalyseFactureImport.TotauxImprimes(lu) ? AnalyseFactureImport.TotauxConformes(entree, lu) : null,
                Notes(mf, appariement, ordreRetabli, notesControle),
                NullSiVide(doublon),
                fournisseurs.OrderBy(f => f.Nom, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new FournisseurImportDto(f.Id, f.Nom)).ToList(),
                depots, quota);
        }

        /// <summary>Résultat d'un refus : document non exploitable, aucune ligne à afficher.</summary>
        public static FactureAnalyseDto Rejet(string? motif, QuotaIaMobileDto quota) =>
            new FactureAnalyseDto(false,
                string.IsNullOrWhiteSpace(motif) ? "Ce document n'est pas une facture exploitable." : motif,
                null, Array.Empty<LigneFactureAnalyseeDto>(), null, null, null,
                Array.Empty<string>(), null,
                Array.Empty<FournisseurImportDto>(), Array.Empty<DepotImportDto>(), quota);

        /// <summary>Une ligne projetée : identité reconnue, champs lus et valeurs d'origine.</summary>
        private static LigneFactureAnalyseeDto Ligne(LigneReview r, int index)
        {
            // A review without a draft gets an empty one, so every field read below falls back to
            // its default instead of needing null checks.
            LigneEntreeSet l = r.Line;
            LigneItemDraft d = r.Brouillon ?? new LigneItemDraft();
            // A negative free quantity is floored to zero.
            decimal gratuit = d.QteUg > 0 ? d.QteUg : 0m;
            // A bonus name is reported only when there are no free units, the bonus value is
            // non-zero and the stored integer maps to a defined enum member. For example, QteUg =
            // 5 with ValeurBonus = 10 gives null, and the bonus value is then sent as 0.
            string? bonus = gratuit <= 0 && d.ValeurBonus != 0 && Enum.IsDefined(typeof(TypeBonusModel), d.TypeBonus)
                ? ((TypeBonusModel)d.TypeBonus).ToString() : null;
            // Warnings are added in a fixed order: uncertain reading, SHP motive, learning notes
            // split into one entry per non-empty line, then the line's observation.
            var attention = new List<string>();
            if (d.IsUncertain)
                attention.Add("Lecture incertaine" + (string.IsNullOrWhiteSpace(d.UncertaintyReason) ? "." : " : "
                    + d.UncertaintyReason));
            if (!string.IsNullOrWhiteSpace(r.MotifShp)) attention.Add("SHP à vérifier : " + r.MotifShp);
            if (!string.IsNullOrWhiteSpace(r.NoteApprentissage))
                attention.AddRange(r.NoteApprentissage.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            if (!string.IsNullOrWhiteSpace(l.Observation)) attention.Add(l.Observation.Trim());
            // Original values come from the review when it has them, otherwise they are derived
            // from the saved line.
            ValeursLues lu = r.ValeursLues ?? ValeursLues.De(l);
            // Product id and name are null when the line has no product. Candidates are capped at
            // MaxCandidats. Net and selling price go through SansErreur, so a computed property
            // that throws yields 0 instead of failing the whole projection.
            return new LigneFactureAnalyseeDto(
                index, r.AiNomCommercial, Statut(r),
                l.ProduitId == Guid.Empty ? null : l.ProduitId,
                l.ProduitId == Guid.Empty ? null : l.NomCommercial,
                r.Candidates.Take(MaxCandidats).Select(c => new ProduitCandidatDto(c.Id, c.NomCommercial)).ToList(),
                d.Qte, gratuit, NullSiVide(l.Lot), Date(l.Expiration), l.PrixHt, l.Ppa, l.Shp, l.Tva,
                d.Remise, bonus, bonus == null ? 0m : d.ValeurBonus, d.Tva,
                SansErreur(() => l.Net), SansErreur(() => l.PrixVente),
                d.IsUncertain, attention,
                new LectureLigneDto(
                    r.ProduitPropose == Guid.Empty ? null : r.ProduitPropose,
                    lu.Qte, NullSiVide(lu.Lot), Date(lu.Expiration), lu.PrixHt, lu.Ppa, lu.Shp));
        }

        /// <summary>Notes affichées sous les corrections de la facture.</summary>
        public static List<string> Notes(
            MatchedInvoice facture,
            AnalyseFactureImport.ResultatAppariement appariement,
            bool ordreRetabli,
            string notesControle)
        {
            // The first note is always the count summary, even for an invoice with no lines.
            var n = new List<string> { $"{facture.Lines.Count} ligne(s) : {facture.MatchedCount} reconnue(s), "
                + $"{facture.AmbiguousCount} ambiguë(s), {facture.UnmatchedCount} non reconnue(s)." };
            if (facture.Fournisseur.Resolved == null)
                n.Add("Fournisseur non reconnu : choisissez-le avant d'enregistrer.");
            // With a single batch, a shorter message is used; otherwise the note reports how many
            // of the batches failed.
            if (appariement.LotsEnEchec > 0)
                n.Add(appariement.NbLots == 1
                    ? "Le rapprochement par l'IA a échoué : les lignes ont été rapprochées localement, vérifiez-les."
                    : $"Rapprochement par l'IA : {appariement.LotsEnEchec} lot(s) sur {appariement.NbLots} en échec — lignes "
                      + "concernées rapprochées localement, vérifiez-les.");
            if (appariement.NbSansIA > 0)
                n.Add($"{appariement.NbSansIA} ligne(s) reconnue(s) d'emblée (nom exact ou libellé appris).");
            if (ordreRetabli)
                n.Add("Ordre des lignes rétabli d'après les numéros imprimés sur la facture.");
            // Counted from the matched lines' own learned flag, independently of the summary
            // counts above.
            int appris = facture.Lines.Count(l => l.ParApprentissage);
            if (appris > 0) n.Add($"{appris} ligne(s) reconnue(s) grâce aux libellés appris (« Appris »).");
            if (facture.AmbiguousCount + facture.UnmatchedCount > 0)
                n.Add("Les produits que vous choisirez seront reconnus automatiquement sur les prochaines "
                    + "factures de ce fournisseur.");
            // Control notes are split on newlines, trimmed, and stripped of empty entries; a null
            // value adds nothing.
            n.AddRange((notesControle ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return n;
        }

        /// <summary>
        /// Totaux de l'entrée. Quand les lignes lues (<paramref name="lignesLues"/>) sont fournies,
        /// le gratuit est la somme de leurs unités gratuites (plancher à zéro) et les quantités
        /// payantes la somme de leurs quantités ; sinon les deux sont tirés des lignes enregistrées.
        /// </summary>
        public static TotauxFactureDto Totaux(
            EntreeFournisseurSet entree,
            IEnumerable<LigneItemDraft>? lignesLues = null)
        {
            // The saved lines are enumerated once, both for the sums and for the line count passed
            // to the DTO.
            var enregistrees = entree.LigneEntrees.ToList();
            var portees = lignesLues?.ToList();
            // With read lines, free units are the sum of the positive QteUg values. Without them,
            // free units are the sum of ValeurBonus over saved lines whose bonus type is UG_Qte.
            decimal gratuit = portees != null
                ? portees.Sum(l => l.QteUg > 0 ? l.QteUg : 0m)
                : enregistrees.Where(l => l.TypeBonus == TypeBonusModel.UG_Qte).Sum(l => l.ValeurBonus);
            // Read lines give the paid quantity directly. For saved lines, free units are
            // subtracted from the total quantity: lines of 10 and 5 with a UG_Qte bonus of 2 give
            // 2 free and 13 paid.
            decimal lignesPayantes = portees != null ? portees.Sum(l => l.Qte) : enregistrees.Sum(l => l.Qte) - gratuit;
            return new TotauxFactureDto(
                entree.TotalHt, entree.TotalRemise, entree.TotalTva, entree.TotalTtc, entree.TotalNet,
                entree.TotalPpa, entree.TotalShp, enregistrees.Count, lignesPayantes, gratuit);
        }

        /// <summary>
        /// Entrée construite depuis les corrections validées par l'opérateur, via
        /// <see cref="InvoiceMaterializer"/> ; l'échéance est celle saisie ou celle du fournisseur.
        /// </summary>
        public static EntreeFournisseurSet Construire(
            FactureCreerEntreeRequest demande,
            IReadOnlyDictionary<Guid, ProduitLite> produits,
            FournisseurLite fournisseur,
            int depotId)
        {
            // The request is reshaped as if it had been parsed. The number is trimmed, the date is
            // written as yyyy-MM-dd, any type other than "BL" becomes "Facture", and the global
            // discount applies only when its flag is set, floored at 0. Lines are numbered from 1,
            // and a null or unknown bonus type becomes 0 with a zero bonus value.
            var source = new InvoiceParseResult
            {
                Numero = (demande.Numero ?? string.Empty).Trim(),
                DateEntree = demande.DateEntree.ToString("yyyy-MM-dd", Inv),
                TypeEntree = demande.TypePiece == "BL" ? "BL" : "Facture",
                IsRemiseGlobale = demande.RemiseGlobale,
                TotalRemise = demande.RemiseGlobale ? Math.Max(0m, demande.TotalRemiseGlobale) : 0m,
                TotalNet = demande.TotalNetFacture,
                Fournisseur = new FournisseurDraft { Nom = fournisseur.Nom },
                LigneEntrees = demande.Lignes.Select((l, i) => new LigneItemDraft
                {
                    NumeroLigne = i + 1,
                    ProduitId = l.ProduitId.ToString(),
                    NomCommercial = l.Lu ?? string.Empty,
                    Qte = l.Qte,
                    QteUg = Math.Max(0m, l.QteUg),
                    Lot = (l.Lot ?? string.Empty).Trim(),
                    Expiration = l.Expiration ?? string.Empty,
                    PrixHt = l.PrixHt,
                    Ppa = l.Ppa,
                    Shp = l.Shp,
                    Tva = l.TvaLue,
                    Remise = l.Remise,
                    ValeurBonus = l.TypeBonus == null ? 0m : l.ValeurBonus,
                    TypeBonus = Enum.TryParse<TypeBonusModel>(l.TypeBonus, out var tb) ? (int)tb : 0,
                }).ToList(),
            };
            // Every line is marked Matched, with its product taken from produits by id. Each
            // line's ProduitId must be a key there, otherwise the dictionary indexer throws
            // KeyNotFoundException.
            var prepare = InvoiceMaterializer.Build(new MatchedInvoice
            {
                Source = source,
                Fournisseur = new FournisseurMatch { Resolved = fournisseur, Status = MatchStatus.Matched },
                Lines = source.LigneEntrees.Select(src => new LigneMatch
                {
                    Source = src,
                    Resolved = produits[Guid.Parse(src.ProduitId)],
                    Status = MatchStatus.Matched,
                }).ToList(),
            }, depotId);
            // A due date entered by the operator is kept as a date only; otherwise it is computed
            // from the entry date and the supplier's delay in days.
            prepare.Echeance = demande.Echeance?.Date
                ?? EcheanceFournisseurCalculator.Calculer(prepare.DateEntree, fournisseur.DelaiEcheanceJours);
            // Totals are recomputed from the materialized lines before the entry is returned.
            prepare.UpdateTotals(prepare.LigneEntrees);
            return prepare;
        }

        /// <summary>
        /// Lecture d'origine renvoyée par le mobile, remise sous forme de
        /// <see cref="InvoiceParseResult"/> ; null sans lecture.
        /// </summary>
        public static InvoiceParseResult? Lecture(LectureFactureDto? l)
        {
            // Only header fields are restored, and null strings become empty. Lines and the net,
            // PPA and SHP totals keep their defaults.
            return l == null ? null : new InvoiceParseResult
            {
                Fournisseur = new FournisseurDraft { Nom = l.FournisseurImprime ?? string.Empty },
                Numero = l.NumeroLu ?? string.Empty,
                DateEntree = l.DateLue ?? string.Empty,
                TypeEntree = l.TypeLu ?? string.Empty,
                IsRemiseGlobale = l.RemiseGlobaleLue,
                TotalRemise = l.RemiseLue,
            };
        }

        /// <summary>
        /// Corrections validées accompagnées du libellé et des valeurs lues d'origine, pour les
        /// lignes de <paramref name="demande"/> alignées sur celles de <paramref name="entree"/>.
        /// </summary>
        public static IEnumerable<LigneValidee> LignesValidees(FactureCreerEntreeRequest demande, EntreeFournisseurSet entree)
        {
            var enregistrees = entree.LigneEntrees.ToList();
            // Lines are paired by position and the loop stops at the shorter list, so request
            // lines must keep the order of the saved lines. Extra lines on either side are
            // ignored.
            for (int i = 0; i < demande.Lignes.Count && i < enregistrees.Count; i++)
            {
                LigneFactureAEnregistrerDto l = demande.Lignes[i];
                // The expiration is parsed with invariant culture; a missing or unparseable date
                // becomes null.
                ValeursLues? lu = l.LuInitial is { } v
                    ? new ValeursLues(v.Qte, v.Lot ?? string.Empty, ParseDate(v.Expiration),
                        v.PrixHt, v.Ppa, v.Shp)
                    : null;
                // The flag is true when the chosen product differs from the proposed one. Without
                // an initial reading, the left side is null, so the flag is also true.
                yield return new LigneValidee(
                    l.Lu ?? string.Empty,
                    l.LuInitial?.ProduitPropose != l.ProduitId,
                    lu,
                    enregistrees[i]);
            }
        }

        /// <summary>Recherche manuelle dans le catalogue : mots saisis recherchés en sous-chaîne.</summary>
        public static List<ProduitCandidatDto> Rechercher(IReadOnlyList<ProduitLite> catalogue, string? texte, int max)
        {
            // Clamping keeps the limit between 1 and MaxRecherche: 0 becomes 1 and 200 becomes 50.
            max = Math.Clamp(max, 1, MaxRecherche);
            string saisie = (texte ?? string.Empty).Trim();
            // Fewer than two characters after trimming returns an empty list without scanning the
            // catalogue.
            if (saisie.Length < 2) return new List<ProduitCandidatDto>();
            string normal = Normaliser(saisie);
            string[] mots = normal.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Input made only of separators, such as "--", normalizes to an empty string and
            // leaves no words.
            if (mots.Length == 0) return new List<ProduitCandidatDto>();
            // A product matches when every word is a substring of its normalized name, or when its
            // barcode or registration number equals the trimmed input, ignoring case. Names
            // starting with the whole normalized input come first, then shorter names, then
            // ordinal name order.
            return catalogue
                .Select(p => (p, n: Normaliser(p.NomCommercial ?? string.Empty)))
                .Where(x => mots.All(m => x.n.Contains(m, StringComparison.Ordinal))
                    || string.Equals(x.p.CodeBarre, saisie, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.p.NumeroEnregistrement, saisie, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.n.StartsWith(normal, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(x => x.n.Length)
                .ThenBy(x => x.n, StringComparer.Ordinal)
                .Take(max)
                .Select(x => new ProduitCandidatDto(x.p.Id, x.p.NomCommercial))
                .ToList();
        }

        /// <summary>Majuscules sans accents, lettres/chiffres seuls séparés par une espace.</summary>
        public static string Normaliser(string s)
        {
            // Canonical decomposition splits accented letters into a base letter plus a combining
            // mark, and that mark is skipped below. For example, "Éfferalgan 500mg" gives
            // "EFFERALGAN 500MG".
            string f = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(f.Length);
            // Starting as true drops leading separators, and any run of separators collapses to
            // one space: "  a--b" gives "A B".
            bool espace = true;
            foreach (char c in f)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) { sb.Append(char.ToUpperInvariant(c)); espace = false; }
                else if (!espace) { sb.Append(' '); espace = true; }
            }
            // Trailing separators leave at most one final space, which this removes.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Null stays null; otherwise the date is written as yyyy-MM-dd regardless of the server's
        /// culture.
        /// </summary>
        private static string? Date(DateTime? d) => d?.ToString("yyyy-MM-dd", Inv);
        /// <summary>
        /// Parses with invariant culture; null, empty or unparseable input gives null.
        /// </summary>
        private static DateTime? ParseDate(string? s) =>
            DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : null;
        /// <summary>
        /// Blank or whitespace-only values become null, and others are trimmed.
        /// </summary>
        private static string? NullSiVide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Évalue un montant calculé de la ligne qui peut lever une exception :
        /// jamais de plantage, zéro à défaut.
        /// </summary>
        private static decimal SansErreur(Func<decimal> f)
        {
            // Any exception type is swallowed and turned into 0, so callers cannot tell a failed
            // calculation from a real zero.
            try { return f(); } catch (Exception) { return 0m; }
        }
    }
}
