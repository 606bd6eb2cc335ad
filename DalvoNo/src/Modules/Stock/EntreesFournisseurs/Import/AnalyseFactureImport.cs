/*
 * Matches an extracted supplier invoice against the supplier and product catalogues, then checks
 * and annotates the resulting entry for review. ApparierAsync works in stages. It resolves what it
 * can without AI and writes those product ids onto the parsed lines. It then sends one prompt per
 * remaining batch through the caller's passe2 delegate, with all batches in parallel, merges the
 * answers and runs a final match over the whole invoice. Once an entry exists, ControlerTotaux
 * snaps SHP values, applies learned corrections and compares recomputed totals with the printed
 * ones, while SignalerShpDouteux flags doubtful SHP lines. Several steps change the parsed invoice
 * or the entry in place, so totals are recomputed after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvoNo.Models;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

public static class AnalyseFactureImport
{
    public static async Task<ResultatAppariement> ApparierAsync(
        InvoiceParseResult lu,
        IReadOnlyList<FournisseurLite> fournisseurs,
        IReadOnlyList<ProduitLite> produits,
        ApprentissageFacture? appris,
        Func<string, Task<AiAnalysisResult<InvoiceMatchResponse>>> passe2,
        Action<string>? etape = null)
    {
        ArgumentNullException.ThrowIfNull(lu);
        ArgumentNullException.ThrowIfNull(passe2);
        // A null learning set is replaced by the empty one, so the matcher and the final Match
        // never receive null.
        appris ??= ApprentissageFacture.Vide;

        etape?.Invoke("Filtrage des candidats…");
        var sansIA = InvoiceMatcher.ResoudreSansIA(lu, fournisseurs, produits, appris);
        // The dictionary key is the line index; writing these ids before planning lets the batches
        // and the final Match treat these lines as already resolved.
        foreach (var (e, p) in sansIA.Produits)
            lu.LigneEntrees[e].ProduitId = p.Id.ToString();

        // Planifier gets the resolved line indexes and whether the supplier was found, so those
        // can be left out of the AI batches; when it returns no lots, no AI call is made.
        var lots = InvoiceMatchBatches.Planifier(lu, sansIA.Produits.Keys.ToHashSet(), sansIA.Fournisseur is not null);
        // The token index is built once and shared by every batch's narrowing and by the final
        // Match.
        var index = ProduitTokenIndex.Build(produits);
        var prompts = lots.Select(lot =>
        {
            // Each prompt lists only the suppliers and products narrowed for that batch's part of
            // the invoice, which keeps prompts small.
            var narrowed = CatalogNarrower.Narrow(lot.Facture, fournisseurs, produits, index);
            return PromptAppariement(
                System.Text.Json.JsonSerializer.Serialize(lot.Facture),
                narrowed.Fournisseurs, narrowed.Produits);
        }).ToList();

        // The message follows the batch count: 0 means every line was recognised, 1 gives the
        // plain pass-2 label, and 3 gives "(pass 2, 3 lots)".
        etape?.Invoke(lots.Count switch
        {
            0 => "Toutes les lignes reconnues — vérification…",
            1 => "Matching des produits (pass 2)…",
            _ => $"Matching des produits (pass 2, {lots.Count} lots)…",
        });
        // Les lots de matching sont indépendants : on les lance en parallèle.
        var reponses = await Task.WhenAll(prompts.Select(async p =>
        {
            // An exception in one batch becomes a failed result carrying its message, so
            // Task.WhenAll does not fault and the other batches' answers are kept.
            try { return await passe2(p); }
            catch (Exception ex) { return new AiAnalysisResult<InvoiceMatchResponse>(null, string.Empty, ex.Message); }
        }));
        // Task.WhenAll returns results in input order, so response i belongs to lot i; failed
        // responses are passed as null and Fusionner returns how many failed.
        var nbEchecs = InvoiceMatchBatches.Fusionner(lu,
            lots.Select((lot, i) => (lot, reponses[i].IsSuccess ? reponses[i].Parsed : null)).ToList());

        etape?.Invoke("Vérification finale…");
        // The final match runs over every line, including the ids merged from the AI answers.
        var matched = InvoiceMatcher.Match(lu, fournisseurs, produits, index, appris);
        // The error reported is the first failed batch's ParseError; the raw JSON of all batches
        // is joined only when no batch failed.
        return new ResultatAppariement(
            matched,
            sansIA.Produits.Count,
            lots.Count,
            nbEchecs,
            reponses.FirstOrDefault(r => !r.IsSuccess)?.ParseError,
            nbEchecs == 0
                ? string.Join("\n", reponses.Select(r => r.RawJson))
                : null);
    }

    /// <summary>
    /// Normalise la facture extraite pour le matching et l'import : noms de produit
    /// en MAJUSCULES. Le PDF est décoré (« Doliprane 1000 mg »), les catalogues non : la comparaison
    /// textuelle est sensible à la casse, donc un même produit ne se reconnaissait pas d'une facture
    /// à l'autre.</summary>
    /// <remarks>True si des lignes ont bougé — l'appelant doit alors recalculer son calque.</remarks>
    public static bool PreparerLignes(InvoiceParseResult lu)
    {
        ArgumentNullException.ThrowIfNull(lu);
        foreach (var e in lu.LigneEntrees)
            e.NomCommercial = (e.NomCommercial ?? string.Empty).ToUpperInvariant();
        // The result of Restaurer is what the caller receives as "lines moved".
        return InvoiceLineOrder.Restaurer(lu);
    }

    public static string PromptAppariement(
        string extractedJson,
        IReadOnlyList<FournisseurLite> fournisseurs,
        IReadOnlyList<ProduitLite> produits)
    {
        // 1 entité par ligne, CSV minimal pour limiter les tokens.
        var four = string.Join("\n", fournisseurs.Select(f => $"{f.Id},{CsvEscape(f.Nom)}"));
        // Product names go through PharmacyFormExpander before listing, and each row is "Id,name"
        // escaped by CsvEscape.
        var prod = string.Join("\n", produits.Select(p => $"{p.Id},{CsvEscape(PharmacyFormExpander.Expand(p.NomCommercial))}"));

        // In this verbatim interpolated string, doubled braces produce the literal braces of the
        // JSON schema and doubled quotes produce literal quotes; only the three placeholders are
        // substituted.
        return $@"Rôle : matcher de référentiels pour facture pharmaceutique algérienne.
Tu reçois la facture extraite (pass 1) + des candidats filtrés par marque.
Pour chaque ligne, retourne le ProduitId du catalogue, et le FournisseurId.
Rien d'autre. Utilise ton expertise pharmaceutique pour les équivalences.

Réponse : JSON minimal UNIQUEMENT (ne répète pas la facture) :
{{
  ""FournisseurId"": ""guid-ou-vide"",
  ""Matches"": [ {{ ""LineIndex"": 0, ""ProduitId"": ""guid-ou-vide"" }} ]
}}
Une entrée par ligne, dans l'ordre (LineIndex 0-based). ProduitId="""" si pas de match certain.

Facture extraite :
{extractedJson}

Candidats fournisseurs (Id,Nom) :
{four}

Candidats produits (Id,NomCommercial) :
{prod}

DÉCISION :
- Priorité MARQUE + DOSAGE. Si un SEUL candidat partage la marque et un dosage
  équivalent, c'est le match (forme/conditionnement = tiebreakers, pas des barrières).
- Un critère absent sur la ligne ne disqualifie jamais un candidat. """" seulement
  en vraie ambiguïté entre plusieurs candidats, ou si aucun ne correspond au dosage.
- Égalités sémantiques (l'égalité textuelle n'est PAS requise) :
  · Dosage : 500MG≡0.5G ; 1G≡1000MG ; 5MCG≡0.005MG ; 1%≡10MG/ML ;
    ""10""≡10MG implicite (nombre nu) ; X/Y ordre interchangeable ; fraction↔% (0.01≡1%).
  · HBPM : 100 UI anti-Xa = 1 mg (LOVENOX 4000UI ≡ 40MG/0,4ML).
  · ""?"" dans le catalogue = µ (micro). ""X/Y EQUI(A/B)"" → compare A/B (entre parenthèses).
  · Noms local/international entre parenthèses interchangeables (ORICALM≡OTIPAX).
  · Forme : CPR≡COMPRIME, CPPEL≡COMPRIME PELLICULE, GEL≡GELULE≡CAPSULE,
    GTTE≡GOUTTES, INJ≡INJECTABLE, SP≡SIROP, SACHET≡SUSBUV≡poudre susp buvable, OVL≡OVULE.
  · Conditionnement : B/10≡BOITE/10≡BTE 10 ; FL≡FLACON ; AMP≡AMPOULE.
- N'invente AUCUN Guid (uniquement ceux des listes). Retourne UNIQUEMENT le JSON.";
    }

    private static string CsvEscape(string s)
    {
        // Null and empty names both become an empty field.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // A value containing a comma or quote is wrapped in quotes with inner quotes doubled, e.g.
        // A"B,C becomes "A""B,C".
        return s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>Paires ligne d'entrée / ligne extraite, pour la revue.</summary>
    public static List<LigneReview> Revues(EntreeFournisseurSet entree, MatchedInvoice facture,
        IReadOnlyList<ProduitLite>? catalogueTrie = null)
    {
        var revues = new List<LigneReview>(entree.LigneEntrees.Count);
        // Entry lines and matched lines are paired by position, so facture.Lines must have at
        // least as many lines as the entry.
        for (var i = 0; i < entree.LigneEntrees.Count; i++)
        {
            var m = facture.Lines[i];
            revues.Add(new LigneReview(entree.LigneEntrees.ElementAt(i), m.Status, m.Candidates,
                m.Source.NomCommercial, catalogueTrie, null, m.Source, m.ParApprentissage));
        }
        return revues;
    }

    /// <summary>Tolérance d'arrondi sur un total imprimé.</summary>
    private static bool TotalWithinTolerance(decimal computed, decimal printed)
        => printed <= 0 || Math.Abs(computed - printed) <= Math.Max(1.0m, printed * 0.005m);

    /// <summary>True si les totaux recalculés collent aux imprimés sur la facture.</summary>
    public static bool TotauxConformes(EntreeFournisseurSet entree, InvoiceParseResult lu)
        => TotalWithinTolerance(entree.TotalNet, lu.TotalNet)
        && TotalWithinTolerance(entree.TotalPpa, lu.TotalPpa)
        && TotalWithinTolerance(entree.TotalShp, lu.TotalShp);

    /// <summary>True si la facture imprime un total à contrôler. Sans imprimé, pas de contrôle.</summary>
    public static bool TotauxImprimes(InvoiceParseResult lu)
        => lu.TotalNet > 0 || lu.TotalPpa > 0 || lu.TotalShp > 0;

    public static string ControlerTotaux(EntreeFournisseurSet entree, IReadOnlyList<LigneReview> revues,
        InvoiceParseResult lu,
        ApprentissageFacture? appris,
        IReadOnlyDictionary<Guid, List<AchatPasse>>? achats = null)
    {
        // Both steps run before the comparison and may change lines and totals, so the check sees
        // corrected totals; their messages are appended even when nothing is printed.
        var suffixeShp = NormaliserShp(entree);
        var suffixeApp = AppliquerApprentissage(entree, revues, appris, achats);
        if (!TotauxImprimes(lu))
            return suffixeShp + suffixeApp;
        // Tolerance is the larger of 1 and 0.5% of the printed total: printed 1000 allows a gap of
        // 5, printed 100 allows 1, and a zero or negative printed total always passes.
        if (TotauxConformes(entree, lu))
            return "\nTotaux vérifiés : conformes à la facture." + suffixeShp + suffixeApp;

        // Each pair reads computed/printed, formatted with two decimals.
        var ecart = $"Net {entree.TotalNet:N2}/{lu.TotalNet:N2}, " +
                    $"PPA {entree.TotalPpa:N2}/{lu.TotalPpa:N2}, " +
                    $"SHP {entree.TotalShp:N2}/{lu.TotalShp:N2} (calculé/facture)";
        return "\n⚠ Totaux non conformes — " + ecart + ". Vérifiez les lignes manuellement." + suffixeShp + suffixeApp;
    }

    /// <summary>
    /// Ramène la SHP de chaque ligne au barème (0 / 1,5 / 2,5) et signale combien de lignes ont changé.
    /// </summary>
    private static string NormaliserShp(EntreeFournisseurSet entree)
    {
        var normalisees = 0;
        foreach (var e in entree.LigneEntrees)
        {
            // Snap returns the scale value for the read SHP; only lines whose value differs are
            // rewritten and counted.
            var bareme = ShpReconciler.Snap(e.Shp);
            if (e.Shp != bareme) { e.Shp = bareme; normalisees++; }
        }
        if (normalisees == 0) return string.Empty;
        // Totals are recomputed only when at least one line changed.
        entree.UpdateTotals(entree.LigneEntrees);
        return $"\nSHP : {normalisees} ligne(s) ramenée(s) au barème (0 / 1,5 / 2,5).";
    }

    /// <summary>Réaffiche les valeurs lues sur chaque ligne, et corrige celles que l'apprentissage connaît.</summary>
    private static string AppliquerApprentissage(EntreeFournisseurSet entree, IReadOnlyList<LigneReview> revues,
        ApprentissageFacture? appris,
        IReadOnlyDictionary<Guid, List<AchatPasse>>? achats)
    {
        appris ??= ApprentissageFacture.Vide;
        var corrigees = 0;
        var derivees = 0;
        var fournisseur = entree.FournisseurId;
        foreach (var revue in revues)
        {
            var ligne = revue.Line;
            // Read values are captured before any correction, so the note can show what was read
            // next to its replacement.
            revue.ValeursLues = ValeursLues.De(ligne);
            // Corrections are keyed by supplier and product, so lines missing either keep their
            // read values but get no correction or deviation check.
            if (fournisseur == Guid.Empty || ligne.ProduitId == Guid.Empty) continue;

            var raisons = new List<string>();
            foreach (var champ in ApprentissageFacture.ChampsCorrigeables)
            {
                var lu = revue.ValeursLues.Valeur(champ);
                // Correction yields null when nothing is learned for this supplier, product, field
                // and read value; the field is then left as read.
                if (appris.Correction(fournisseur, ligne.ProduitId, champ, lu) is not { } corrige) continue;
                // Field names map directly to the line properties they overwrite.
                switch (champ)
                {
                    case "PrixHt": ligne.PrixHt = corrige; break;
                    case "Ppa": ligne.Ppa = corrige; break;
                    case "Shp": ligne.Shp = corrige; break;
                }
                raisons.Add($"{ApprentissageFacture.LibelleChamp(champ)} corrigé : lu {lu:0.##}, " +
                            $"remplacé par {corrige:0.##} — la même correction a été faite 3 fois au moins sur vos " +
                            "factures précédentes de ce fournisseur.");
            }
            // This counts lines with at least one corrected field, not the fields themselves.
            if (raisons.Count > 0) corrigees++;

            // Suspicion, pas correction : écart aux derniers achats chez ce fournisseur.
            if (achats is not null && achats.TryGetValue(ligne.ProduitId, out var passes)
                && ValeursAttendues.Ecart(ligne, passes) is { } ecart)
            {
                raisons.Add(ecart);
                derivees++;
            }
            // A line with no reason gets a null note.
            revue.NoteApprentissage = raisons.Count == 0 ? null : string.Join("\n", raisons);
        }
        // Totals are recomputed only after actual corrections; suspicions alone change nothing.
        if (corrigees > 0) entree.UpdateTotals(entree.LigneEntrees);

        var suffixe = string.Empty;
        if (corrigees > 0)
            suffixe += $"\n{corrigees} ligne(s) corrigée(s) d'après vos corrections passées (repère ⚑ sur la ligne).";
        if (derivees > 0)
            suffixe += $"\n{derivees} ligne(s) s'écartent des derniers achats chez ce fournisseur — à vérifier (repère ⚑).";
        return suffixe;
    }

    /// <summary>
    /// Signale les lignes dont la SHP est douteuse : marque ⚑ dans la colonne, motif sur la ligne,
    /// compteur dans la barre.
    /// </summary>
    public static string SignalerShpDouteux(EntreeFournisseurSet entree, IReadOnlyList<LigneReview> revues,
        InvoiceParseResult lu, IReadOnlyDictionary<Guid, ContexteShp> contexte,
        string consigne = "survolez le ⚑ pour la raison, choisissez la bonne valeur dans la liste.")
    {
        var nbDouteux = 0;
        foreach (var revue in revues)
        {
            // When the product has no context, ctx keeps its default value and is passed on as is.
            contexte.TryGetValue(revue.Line.ProduitId, out var ctx);
            // The draft SHP is used when a draft exists, otherwise the line's SHP, alongside the
            // line's current SHP.
            var motif = ShpDouteux.Raisons(revue.Brouillon?.Shp ?? revue.Line.Shp, revue.Line.Shp, ctx);
            // The call is made for every review, including when motif is null.
            revue.SignalerShp(motif);
            if (motif != null) nbDouteux++;
        }

        // The gap is measured between the entry lines' SHP and the printed SHP total.
        var ecart = ShpDouteux.EcartTotal(entree.LigneEntrees, lu.TotalShp);

        // With no flagged line and no total gap, nothing is added to the status text.
        if (nbDouteux == 0 && ecart == null) return string.Empty;

        var suffixe = "\n⚑ SHP à vérifier :";
        if (nbDouteux > 0)
            suffixe += $" {nbDouteux} ligne(s) marquée(s) dans la colonne SHP — {consigne}";
        if (ecart != null) suffixe += " " + ecart;
        return suffixe;
    }

    /// <summary>
    /// Observations tirées de la revue validée : en-tête lu face à l'en-tête saisi, et lignes validées.
    /// </summary>
    public static List<ObservationFacture> Observer(EntreeFournisseurSet entree, InvoiceParseResult lu,
        IEnumerable<LigneValidee> lignes, ApprentissageFacture appris)
    {
        // A null parse result yields an empty list of observations.
        if (lu is null) return new List<ObservationFacture>();
        // The header pairs the values read from the invoice with those entered on the entry; the
        // entry type is converted to text to match the read form.
        var enTete = new EnTeteValide(
            lu.Fournisseur?.Nom ?? string.Empty, lu.Numero, lu.DateEntree, lu.TypeEntree,
            lu.IsRemiseGlobale, lu.TotalRemise,
            entree.Numero ?? string.Empty, entree.DateEntree, entree.TypeEntree.ToString(),
            entree.IsRemiseGlobal, entree.TotalRemiseGlobal);
        // A null learning set is replaced by the empty one before observations are built.
        return ObservationsFacture.Observer(entree.FournisseurId, enTete, lignes, appris ?? ApprentissageFacture.Vide);
    }

    /// <summary>Résultat de l'appariement et ses métriques.</summary>
    public sealed record ResultatAppariement(
        MatchedInvoice Facture,
        int NbSansIA, int NbLots, int LotsEnEchec,
        string? ErreurPasse2, string? JsonPasse2);
}
