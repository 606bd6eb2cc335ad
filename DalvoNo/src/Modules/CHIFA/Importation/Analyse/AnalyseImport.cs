using System.Globalization;
using DalvoNo.Modules.CHIFA.Importation.NonImportees;
using DalvoNo.Modules.Stock.Fiche;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>La marque que la page prend pour <c>AnalyseFactureImport</c> : l'état, le mot, l'explication.</summary>
public static class AnalyseImport
{
    /// <summary>
    /// A fixed culture keeps dates and amounts the same whatever the workstation settings.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private static string Jour(DateTime d) => d.ToString("dd/MM/yyyy", Fr);

    /// <summary>
    /// Amounts use French grouping with two decimals, then the currency suffix.
    /// </summary>
    private static string Da(decimal m) => m.ToString("N2", Fr) + " DA";

    /// <summary>
    /// Classe la facture, dans l'ordre des priorités. Une facture annulée sort la première.
    /// </summary>
    public static AnalyseFactureImport Analyser(FaitsFactureImport f)
    {
        // Every line is judged before any early return, so each state, even a cancelled one,
        // carries its lines to the result.
        var toutesLesLignes = f.Lignes.Select(l => AnalyserLigne(l, f)).ToList();

        // A cancelled invoice wins over every other state, even when a sale already carries its
        // number.
        if (f.Etat == 'A')
            return Resultat(EtatFactureImport.Annulee, "✕ Annulée dans CHIFA", TonFiche.Neutre,
                "Annulée dans CHIFA : rien n'a été délivré, rien à importer.", null, toutesLesLignes);

        if (f.Rapprochement == StatutImportFacture.Importee)
        {
            var vente = f.VenteLiee;
            var detail = vente is null
                ? "Une vente DalvoNo porte déjà ce numéro de facture."
                : $"Importée : vente DalvoNo n° {vente.Id} du {vente.Date.ToString("dd/MM/yyyy HH:mm", Fr)}"
                  + (string.IsNullOrWhiteSpace(vente.Auteur) ? "" : $" par {vente.Auteur}")
                  + (vente.Lots.Count > 0 ? $" · {vente.Lots.Count} lot{(vente.Lots.Count > 1 ? "s" : "")} sorti{(vente.Lots.Count > 1 ? "s" : "")} du stock" : "")
                  + ".";
            return Resultat(EtatFactureImport.Importee, "✓ Importée", TonFiche.Positif, detail, null, toutesLesLignes, vente?.Id);
        }

        // Only the calendar days are compared, so an invoice signed on the day of the first sale
        // is not counted as before installation.
        if (f.DateFact is { } dateFact && f.PremiereVente is { } premiere && dateFact.Date < premiere.Date)
            return Resultat(EtatFactureImport.AvantInstallation, "◌ Avant DalvoNo", TonFiche.Neutre,
                $"Signée le {Jour(dateFact)}, avant la première vente DalvoNo ({Jour(premiere)}) : antérieure à l'installation.",
                "Rien à faire : elle n'a pas à être importée.", toutesLesLignes);

        // The period and unknown states are reached only when matching did not mark the invoice to
        // import. An invoice to import is never held back by the checked period.
        if (f.Rapprochement != StatutImportFacture.AImporter)
        {
            // This compares the full date and time with the start of the period.
            if (f.DateFact is { } dateFacture && f.DebutPeriode is { } debut && dateFacture < debut)
                return Resultat(EtatFactureImport.HorsPeriode, "◌ Hors période vérifiée", TonFiche.Neutre,
                    $"Plus ancienne que la période vérifiée ({f.PeriodeLibelle}) : son import n'a pas été contrôlé.",
                    "Élargissez la période du rapprochement pour la contrôler.", toutesLesLignes);

            // When matching did run, the missing state concerns this invoice alone. Otherwise the
            // whole matching is reported as unavailable.
            var faute = f.RapprochementEtabli ? "État d'import non établi pour cette facture."
                : "Rapprochement indisponible (base CHIFA ou base de l'officine injoignable) : rien n'est affirmé.";
            return Resultat(EtatFactureImport.Inconnue, "? Non vérifiée", TonFiche.Neutre, faute, null, toutesLesLignes);
        }

        // Une facture trop récente n'a peut-être pas encore sa vente.
        var blocage = Blocage(toutesLesLignes);
        // The too-recent check comes before the suspect sale and the pending order, so a fresh
        // invoice only asks to wait. The blocking causes are still appended.
        if (f.DateFact is { } jour && f.Maintenant - jour < FacturesNonImportees.Recul)
        {
            // The value is floored at 1, so the text never says 0 min, even for a signing time
            // later than now.
            var minutes = Math.Max(1, (int)(f.Maintenant - jour).TotalMinutes);
            return Resultat(EtatFactureImport.TropRecente, "◷ Signée à l'instant", TonFiche.Info,
                $"Signée il y a {minutes} min : la vente est peut-être en cours d'enregistrement dans DalvoNo.",
                "Attendez quelques minutes avant de l'importer." + blocage, toutesLesLignes);
        }

        // Une vente du bénéficiaire sans numéro de facture : l'importer quand même sortirait DEUX fois le
        // stock. Elle passe devant l'instance.
        if (f.VenteSansNumero is { } suspecte)
            return Resultat(EtatFactureImport.AImporter, "⚠ Signature non rattachée", TonFiche.Alerte,
                $"La vente DalvoNo n° {suspecte.Id} du {suspecte.Date.ToString("dd/MM/yyyy HH:mm", Fr)} de ce bénéficiaire n'a pas reçu de numéro de facture : la signature CHIFA ne lui a pas été rattachée.",
                $"Vérifiez la vente n° {suspecte.Id} avant d'importer : importer la facture en plus sortirait le stock DEUX fois.", toutesLesLignes);

        // Le signal fort : une instance en attente du bénéficiaire attend d'être consommée.
        if (f.InstanceEnAttente is { } instance)
            return Resultat(EtatFactureImport.AImporter, "● À importer · instance en attente", TonFiche.Avertissement,
                $"Le bénéficiaire a une instance en attente (n° {instance.Id} du {Jour(instance.Date)}) : elle a été signée directement dans CHIFA, sans être réglée dans DalvoNo.",
                "Importez en reprenant l'instance (panneau « Instances » de l'import) : ses lots sont déjà sortis du stock." + blocage, toutesLesLignes);

        return Resultat(EtatFactureImport.AImporter, "● À importer", TonFiche.Avertissement,
            "Signée directement dans CHIFA : aucune vente ni instance DalvoNo ne lui correspond, le stock n'a pas été sorti.",
            "Importez-la pour sortir les lots du stock et enregistrer la vente." + blocage, toutesLesLignes);
    }

    /// <summary>
    /// Ce qui empêche l'import, dit avec ses chiffres.
    /// </summary>
    private static string Blocage(IReadOnlyList<LigneImportAnalysee> lignes)
    {
        var motifs = new List<string>();
        var inconnus = lignes.Count(l => l.Statut == StatutLigneImport.ProduitInconnu);
        var prix = lignes.Count(l => l.Statut == StatutLigneImport.PrixDifferent);
        var stock = lignes.Count(l => l.Statut == StatutLigneImport.StockInsuffisant);

        if (inconnus > 0) motifs.Add(inconnus == 1 ? "1 produit inconnu de l'officine" : $"{inconnus} produits inconnus de l'officine");
        if (prix > 0) motifs.Add(prix == 1 ? "1 ligne sans lot au prix CHIFA" : $"{prix} lignes sans lot au prix CHIFA");
        if (stock > 0) motifs.Add(stock == 1 ? "1 ligne en stock insuffisant" : $"{stock} lignes en stock insuffisant");

        // The text starts with a space because it is appended to the end of the to-do sentence. It
        // is empty when nothing blocks.
        return motifs.Count == 0 ? "" : " Avant d'importer : " + string.Join(", ", motifs) + " (détail en dépliant).";
    }

    /// <summary>
    /// Construit l'analyse de la facture. Une facture importée, à importer ou trop récente garde le jugement
    /// de ses lignes ; les autres ne montrent que les lignes importées jugées.
    /// </summary>
    private static AnalyseFactureImport Resultat(EtatFactureImport etat, string texte, TonFiche ton,
        string raison, string? aFaire, IReadOnlyList<LigneImportAnalysee> lignes, int? venteId = null)
    {
        return new AnalyseFactureImport
        {
            Etat = etat,
            VenteId = venteId,
            Pastille = new PastilleFiche { Texte = texte, Ton = ton, Explication = raison },
            Raison = raison,
            AFaire = aFaire,
            LignesJugees = lignes,
            // Only imported, to-import and too-recent invoices keep each line's blocking status. For
            // the others, lines not already imported are shown as ready, and the reason is read from
            // Raison.
            Lignes = etat is EtatFactureImport.Importee or EtatFactureImport.AImporter or EtatFactureImport.TropRecente
                ? lignes
                : lignes.Select(l => l.Statut == StatutLigneImport.Importee ? l : SansJugement(l)).ToList(),
        };
    }

    /// <summary>La ligne d'une facture qui ne s'importe pas : son jugement se lit côté <c>Raison</c>, pas ligne par ligne.</summary>
    private static LigneImportAnalysee SansJugement(LigneImportAnalysee l) => new()
    {
        CodeCnas = l.CodeCnas, Designation = l.Designation, Qte = l.Qte, Ppa = l.Ppa, TarifRef = l.TarifRef,
        PartCnas = l.PartCnas, PartPatient = l.PartPatient, Remboursable = l.Remboursable,
        ProduitLocal = l.ProduitLocal, Statut = StatutLigneImport.Prete, StockAuPrix = l.StockAuPrix,
    };

    /// <summary>
    /// La ligne telle qu'elle passerait, ou telle qu'elle bloque, contre le PPA facturé et le stock en main.
    /// Les lots périmés ne se proposent pas.
    /// </summary>
    public static LigneImportAnalysee AnalyserLigne(LigneFactureFait l, FaitsFactureImport f)
    {
        // A null code becomes an empty string, and the trim makes it match the keys of the
        // catalogue and the stock.
        var code = (l.CodeCnas ?? "").Trim();
        f.Catalogue.TryGetValue(code, out var produit);
        // The billed name comes first, then the local product name, then the code itself.
        var designation = !string.IsNullOrWhiteSpace(l.Designation) ? l.Designation.Trim() : produit ?? code;

        // La vente est regardée AVANT le catalogue : une ligne importée se lit sur les lots sortis,
        // même sans fiche produit.
        if (f.Rapprochement == StatutImportFacture.Importee && f.VenteLiee is { } vente)
        {
            // The stored code is trimmed as well, so stray spaces on either side still match.
            var sortisDeCeCode = vente.Lots.Where(x => x.CodeCnas.Trim() == code).ToList();
            return Ligne(l, designation, produit, StatutLigneImport.Importee, null,
                Array.Empty<LotDisponible>(), sortisDeCeCode, 0m);
        }

        // With no product record, the stock is not read at all, so an unknown code shows no lots
        // and a stock of zero.
        if (produit is null)
            return Ligne(l, designation, null, StatutLigneImport.ProduitInconnu,
                $"Code CNAS {code} inconnu de l'officine : créez ou rattachez la fiche produit (le catalogue CHIFA porte parfois un homonyme).",
                Array.Empty<LotDisponible>(), Array.Empty<LotSorti>(), 0m);

        // La plus proche péremption d'abord, puis le plus ancien lot.
        var lots = f.Stock.TryGetValue(code, out var tous) ? tous : Array.Empty<LotDisponible>();
        // Prices are compared rounded to two decimals, so 120.004 matches a PPA of 120.00. A lot
        // that expires today still counts, because only a date strictly before today excludes it.
        var valables = lots
            .Where(x => Math.Round(x.PrixVente, 2) == Math.Round(l.Ppa, 2)
                        && x.Qte > 0
                        && !(x.Expiration is { } exp && exp.Date < f.Maintenant.Date))
            .OrderBy(x => x.Expiration ?? DateTime.MaxValue)
            .ThenBy(x => x.LigneEntreeId)
            .ToList();
        var stockAuPrix = valables.Sum(x => x.Qte);

        var proposes = new List<LotDisponible>();
        var vues = new List<LotProposeVue>();
        var restant = l.Qte;
        // Near expiry means within six months of today, by calendar date.
        var limiteProche = f.Maintenant.Date.AddMonths(6);
        foreach (var lot in valables)
        {
            if (restant <= 0) break;
            // The quantity kept from a lot is what is still needed, capped by what the lot holds.
            var retenu = Math.Min(restant, lot.Qte);
            proposes.Add(lot);
            // Péremption proche : dans les six mois ; un lot sans date ne l'est pas.
            var proche = lot.Expiration is { } pp && pp.Date < limiteProche;
            vues.Add(new LotProposeVue(lot, retenu, proche));
            // This subtracts the whole lot, not what was kept, so restant can go negative and
            // stops the loop. For 5 billed with lots of 3 and 4, the first keeps 3 and leaves 2,
            // the second keeps 2 and leaves -2.
            restant -= lot.Qte;
        }
        // The line is ready once the whole stock at the billed price covers the quantity. At that
        // point the proposed lots already cover it in expiry order.
        if (stockAuPrix >= l.Qte)
            return Ligne(l, designation, produit, StatutLigneImport.Prete, null, proposes, Array.Empty<LotSorti>(), stockAuPrix, vues);

        // Les lots en stock à un autre prix expliquent le blocage.
        var autresPrix = lots
            .Where(x => Math.Round(x.PrixVente, 2) != Math.Round(l.Ppa, 2) && x.Qte > 0)
            .Select(x => x.PrixVente).Distinct().OrderBy(x => x).ToList();

        // Price mismatch is reported only when no lot at all is at the billed price. A partial
        // stock at that price is reported as insufficient stock, even if other prices exist.
        if (autresPrix.Count > 0 && stockAuPrix == 0)
            return Ligne(l, designation, produit, StatutLigneImport.PrixDifferent,
                $"Aucun lot au prix facturé ({Da(l.Ppa)}) : lots en stock à {string.Join(", ", autresPrix.Select(Da))}. L'import n'accepte qu'un lot au prix CHIFA : corrigez le prix de vente du lot.",
                proposes, Array.Empty<LotSorti>(), stockAuPrix, vues);

        return Ligne(l, designation, produit, StatutLigneImport.StockInsuffisant,
            $"Stock insuffisant au prix CHIFA : {stockAuPrix.ToString("0.##", Fr)} en stock pour {l.Qte.ToString("0.##", Fr)} facturé{(l.Qte > 1 ? "s" : "")}.",
            proposes, Array.Empty<LotSorti>(), stockAuPrix, vues);
    }

    /// <summary>Construit la ligne commune : les cinq montants viennent de <c>l</c>, l'état et ses proposés d'ici.</summary>
    private static LigneImportAnalysee Ligne(LigneFactureFait l, string designation, string? produit,
        StatutLigneImport statut, string? message, IReadOnlyList<LotDisponible> proposes,
        IReadOnlyList<LotSorti> sortis, decimal stock, IReadOnlyList<LotProposeVue>? vues = null) => new()
    {
        CodeCnas = (l.CodeCnas ?? "").Trim(), Designation = designation,
        Qte = l.Qte, Ppa = l.Ppa, TarifRef = l.TarifRef,
        PartCnas = l.PartCnas, PartPatient = l.PartPatient, Remboursable = l.Remboursable,
        ProduitLocal = produit, Statut = statut, Message = message,
        LotsProposes = proposes, LotsSortis = sortis, StockAuPrix = stock,
        LotsProposesVue = vues ?? Array.Empty<LotProposeVue>(),
    };
}

/// <summary>
/// Ce qui a été lu en base pour classer une facture. Le choix appartient à l'analyse ; le chargement ne fait
/// que poser les pièces.
/// </summary>
public sealed class ContexteImport
{
    /// <summary>Début de l'historique de l'officine : une facture signée avant lui n'a pas pu être importée ici.</summary>
    public DateTime? PremiereVente { get; init; }

    /// <summary>code CNAS → nom local.</summary>
    public Dictionary<string, string> Catalogue { get; init; } = new();

    /// <summary>code CNAS → lots disponibles.</summary>
    public Dictionary<string, IReadOnlyList<LotDisponible>> Stock { get; init; } = new();

    /// <summary>La vente qui porte son numéro de facture CHIFA.</summary>
    public Dictionary<string, VenteLocale> VentesParNumero { get; init; } = new();

    /// <summary>Les instances encore en attente, par bénéficiaire.</summary>
    public Dictionary<string, List<VenteLocale>> Instances { get; init; } = new();

    /// <summary>Les ventes du bénéficiaire SANS numéro de facture, par bénéficiaire.</summary>
    public Dictionary<string, List<VenteLocale>> VentesSansNumero { get; init; } = new();
}
