using System.Globalization;
using System.Windows;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

// Centrale des commandes : textes des totaux, passage aux paliers d'UG et
// points à vérifier avant la création des bons.
public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>1 clic : passe les candidates au palier (QteCommandee devient tapée).</summary>
    private void PasserTousPaliers()
    {
        var cibles = Lignes.Where(l => EstRetenue(l) && l.PalierUgProche && l.PalierUgSuivant is decimal)
            .ToList();
        // With no eligible line, the method returns without showing a confirmation dialog.
        if (cibles.Count == 0)
            return;
        // The info text is read before the quantities change, because it is computed from the
        // current suggestions and would change once lines reach their tier.
        var extra = PaliersProchesInfo;
        if (MessageBox.Show(
                $"{extra}.\n\nPasser ces {cibles.Count} ligne(s) au palier ? (les quantités deviennent « tapées » : elles ne seront plus recalculées)",
                "Paliers d'UG",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        foreach (var l in cibles)
            l.QteCommandee = l.PalierUgSuivant!.Value;
        // Totals are recomputed first. The version bump then tells views bound to the lines to
        // refresh.
        RecomputeTotals();
        VersionLignes++;
    }

    /// <summary>UG attendues (et leur valeur) et remise attendue sur les lignes retenues du bon.</summary>
    public string ConditionsTotalesInfo
    {
        get
        {
            // In call mode, only lines targeting the selected supplier are counted. Guid.Empty
            // means no supplier filter, which is also what a missing selection produces.
            var cible = IsModeAppel ? (_selectedFournisseurId ?? Guid.Empty) : Guid.Empty;
            var lignes = Lignes.Where(l => EstRetenue(l)
                && (cible == Guid.Empty || CibleDe(l) == cible)).ToList();
            var ug = lignes.Sum(l => l.UgAttendues);
            // Free goods are valued at the list price when it is positive, otherwise at the
            // purchase price. For example, 10 free units at a list price of 0 and a purchase price
            // of 120 give 1,200.
            var ugValeur = lignes.Sum(l => l.UgAttendues * (l.PrixTarif > 0 ? l.PrixTarif : l.PrixAchat));
            var rem = lignes.Sum(l => l.RemiseAttendue);
            var ci = CultureInfo.CurrentCulture;
            var bouts = new List<string>();
            if (ug > 0)
                bouts.Add($"+{ug.ToString("#,##0", ci)} gratuite(s) en UG ({ugValeur.ToString("N2", ci)} DA)");
            if (rem > 0)
                bouts.Add($"−{rem.ToString("N2", ci)} DA de remise");
            return bouts.Count > 0
                ? string.Join(" · ", bouts)
                : "Aucune UG ni remise sur ce bon";
        }
    }

    /// <summary>Lignes retenues au dernier prix d'un autre grossiste que celui choisi.</summary>
    public string? PrixHorsFournisseurInfo
    {
        get
        {
            // With no supplier chosen, the property returns null in both modes, since an "other
            // supplier" count has nothing to compare against.
            if (_selectedFournisseurId is not { } choisi || choisi == Guid.Empty)
                return null;
            var cible = IsModeAppel ? choisi : Guid.Empty;
            var n = Lignes.Count(l => EstRetenue(l) && !l.PrixChezFournisseurChoisi
                && (cible == Guid.Empty || CibleDe(l) == cible));
            return n switch
            {
                0 => null,
                1 => "dont 1 ligne au dernier prix d'un autre grossiste",
                _ => $"dont {n} lignes au dernier prix d'un autre grossiste"
            };
        }
    }

    /// <summary>
    /// Up to two decimals, shown only when non-zero, so 12 displays as "12" and 12.5 as "12.5".
    /// </summary>
    public string TotalQteTexte => TotalQte.ToString("#,##0.##");

    public string TotalMontantTexte => TotalMontant.ToString("N2");

    public string AppelSoldeTexte => AppelSolde.ToString("N2");

    public string SoldeProjeteTexte => SoldeProjete.ToString("N2");

    /// <summary>
    /// Validable hors validation en cours, dès qu'une ligne est commandée et que
    /// chaque ligne commandée a un grossiste cible.
    /// </summary>
    private bool CanValider()
        => !_validationEnCours
            && Lignes.Any(l => l.QteCommandee > 0)
            && Lignes.Where(l => l.QteCommandee > 0).All(l => CibleDe(l) != Guid.Empty);

    // ----- points à vérifier -----

    /// <summary>Nombre de points à vérifier, listés par F3 avant la création des bons.</summary>
    public string? PointsAVerifierInfo
    {
        get
        {
            var appel = IsModeAppel ? (_selectedFournisseurId ?? Guid.Empty) : Guid.Empty;
            // This filter is repeated in NbPointsAVerifier, PointsAVerifierCourts and
            // PointsAVerifierDetail. All four must stay identical, or the count, the short list
            // and the detail will disagree.
            var candidates = Lignes.Where(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty && !EstBloquee(l)
                && (appel == Guid.Empty || CibleDe(l) == appel)).ToList();
            // With no candidates, the analysis is skipped entirely and the count is 0, so the
            // property returns null.
            var n = candidates.Count == 0 ? 0 : PointsAVerifier(candidates).Count;
            return n > 0 ? $"⚠ {n} point(s) à vérifier — F3 les liste avant de créer les bons" : null;
        }
    }

    /// <summary>
    /// Au plus 2 points courts pour le bloc d'alerte du panier ; au-delà, le
    /// second porte le compte des suivants.
    /// </summary>
    public IReadOnlyList<string> PointsAVerifierCourts
    {
        get
        {
            var appel = IsModeAppel ? (_selectedFournisseurId ?? Guid.Empty) : Guid.Empty;
            var candidates = Lignes.Where(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty && !EstBloquee(l)
                && (appel == Guid.Empty || CibleDe(l) == appel)).ToList();
            if (candidates.Count == 0)
                return Array.Empty<string>();
            // Outside call mode, the budget point (gravity 3) is dropped from the short list when
            // ConsigneBudgetCourte already shows a budget notice. The franco/budget conflict point
            // (gravity 5) never appears here and is shown only in the detail.
            var premier = PointsAVerifierStructures(candidates)
                .Where(p => IsModeAppel || p.Gravite != 3 || ConsigneBudgetCourte is null)
                .Where(p => p.Gravite != 5).Select(p => "⚠ " + p.Court).ToList();
            // Three or more points collapse into two entries, with the second counting the rest.
            // For example, five points give the first point and then "second (+3)".
            return premier.Count <= 2
                ? premier
                : [premier[0],
                    $"{premier[1]} (+{premier.Count - 2})"];
        }
    }

    /// <summary>
    /// The alert is true exactly when the count text exists, meaning at least one point was found.
    /// </summary>
    public bool AlerteAvantValidation => PointsAVerifierInfo is not null;

    /// <summary>
    /// Nombre de points exposés par le bloc informatif du panier. C'est un signal
    /// visuel non bloquant, jamais une condition de validation.
    /// </summary>
    private int? NbPointsAVerifier
    {
        get
        {
            var appel = IsModeAppel ? (_selectedFournisseurId ?? Guid.Empty) : Guid.Empty;
            var candidates = Lignes.Where(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty && !EstBloquee(l)
                && (appel == Guid.Empty || CibleDe(l) == appel)).ToList();
            return candidates.Count > 0 ? PointsAVerifier(candidates).Count : null;
        }
    }

    /// <summary>Détail multi-lignes pour la bulle de survol du petit bloc d'alerte.</summary>
    public string? PointsAVerifierDetail
    {
        get
        {
            var appel = IsModeAppel ? (_selectedFournisseurId ?? Guid.Empty) : Guid.Empty;
            var candidates = Lignes.Where(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty && !EstBloquee(l)
                && (appel == Guid.Empty || CibleDe(l) == appel)).ToList();
            var details = candidates.Count == 0 ? new List<string>() : PointsAVerifier(candidates);
            return details.Count > 0 ? string.Join("\n\n", details) : null;
        }
    }

    /// <summary>
    /// Points d'attention sur le panel restreint à <paramref name="candidates"/>
    /// (les lignes retenues, commune à la F3 et au bloc).
    /// Ordre = la discipline du métier : la rupture avant l'économie.
    /// </summary>
    internal List<string> PointsAVerifier(IReadOnlyList<DalvoNo.Models.LigneCommandeSet> candidates)
        => PointsAVerifierStructures(candidates).Select(p => p.Detail).ToList();

    /// <summary>Source partagée par le texte détaillé et les points courts, triée par gravité.</summary>
    internal List<PointVerif> PointsAVerifierStructures(IReadOnlyList<DalvoNo.Models.LigneCommandeSet> candidates)
    {
        // Suffix naming how many items follow the first one shown. A count of 1 gives nothing, and
        // a count of 3 gives " +2".
        static string Plus(int nombre) => nombre <= 1 ? "" : $" +{nombre - 1}";
        var ci = CultureInfo.CurrentCulture;
        var points = new List<PointVerif>();

        // 1) ATTENDU MAIS PAS COUVERT : le client a demandé ces boîtes et la
        // quantité commandée (UG comprises) ne les couvre pas, hors rupture.
        var nonCouvertes = candidates
            .Where(l => l.QteInstances > 0
                && l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE
                && l.QteCommandee + l.UgAttendues < l.QteInstances).ToList();
        if (nonCouvertes.Count > 0)
        {
            var n0 = nonCouvertes[0];
            points.Add(new PointVerif(0,
                $"Client qui attend : {PremierMot(n0.NomProduit)} {(n0.QteCommandee + n0.UgAttendues).ToString("0.##", ci)}/{n0.QteInstances.ToString("0.##", ci)}{Plus(nonCouvertes.Count)}",
                $"Instances non couvertes (le client attend) :\n" + string.Join("\n", nonCouvertes.Select(l =>
                    $"• {l.NomProduit} : {(l.QteCommandee + l.UgAttendues).ToString("0.##", ci)} reçue(s) pour {l.QteInstances.ToString("0.##", ci)} attendue(s)"))));
        }
        // 2) ATTENDU ET EN RUPTURE chez ce grossiste : à commander ailleurs.
        var enRupture = candidates.Where(l => l.QteInstances > 0
                && l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE).ToList();
        if (enRupture.Count > 0)
        {
            points.Add(new PointVerif(0,
                $"Client qui attend, en rupture : {PremierMot(enRupture[0].NomProduit)}{Plus(enRupture.Count)}",
                $"Attendu(s) par des instances mais en RUPTURE chez ce grossiste — à commander ailleurs :\n" + string.Join("\n", enRupture.Select(l =>
                    $"• {l.NomProduit} : {l.QteInstances.ToString("0.##", ci)} boîte(s) attendue(s)"))));
        }
        // 3) QUOTA SANS LA QUANTITÉ ACCORDÉE — sinon la ligne part à la
        // quantité suggérée.
        var quotasSansQuantite = candidates.Where(l => l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA
            && !l.QteSaisie).ToList();
        if (quotasSansQuantite.Count > 0)
        {
            points.Add(new PointVerif(1,
                $"Quota sans quantité accordée : {PremierMot(quotasSansQuantite[0].NomProduit)}{Plus(quotasSansQuantite.Count)}",
                $"Quota noté sans la quantité ACCORDÉE (tapez-la dans « À commander ») — la ligne partirait à la quantité suggérée :\n" + string.Join("\n", quotasSansQuantite.Select(l =>
                    $"• {l.NomProduit} : {l.QteCommandee.ToString("0.##", ci)} au bon"))));
        }
        // 4) QUANTITÉ SUSPECTE
        var suspectes = candidates.Where(EstQuantiteSuspecte).ToList();
        if (suspectes.Count > 0)
        {
            var s0 = suspectes[0];
            points.Add(new PointVerif(1,
                $"Quantité à revoir : {PremierMot(s0.NomProduit)} {s0.QteCommandee.ToString("#,##0.##", ci)} (suggéré {s0.QteSuggere.ToString("#,##0.##", ci)}){Plus(suspectes.Count)}",
                $"Quantités très au-dessus du besoin :\n" + string.Join("\n", suspectes.Select(l =>
                    $"• {l.NomProduit} : {l.QteCommandee.ToString("#,##0.##", ci)} (suggéré {l.QteSuggere.ToString("#,##0.##", ci)}, vente {l.VelociteHebdo.ToString("0.#", ci)}/sem.)"))));
        }
        // 5) GROSSISTE AVEC FACTURES ÉCHUES — il peut bloquer la livraison ;
        // le point ne bloque pas la création du bon.
        var chezGrossistesEchus = candidates.Select(CibleDe).Distinct()
            .Where(g => _comptes.TryGetValue(g, out var c) && c.ADesFacturesEchues && c.MontantEchu > 0).ToList();
        if (chezGrossistesEchus.Count > 0)
        {
            points.Add(new PointVerif(2,
                $"Échu chez {NomDe(chezGrossistesEchus[0])} : {_comptes[chezGrossistesEchus[0]].MontantEchu.ToString("N0", ci)} DA{Plus(chezGrossistesEchus.Count)}",
                $"Factures ÉCHUES chez le grossiste du bon (il peut bloquer la livraison) :\n" + string.Join("\n", chezGrossistesEchus.Select(g =>
                    $"{NomDe(g)} : {_comptes[g].MontantEchu.ToString("N2", ci)} DA échus"))));
        }
        // 6) BUDGET DU JOUR : ce bon, ajouté à ce qui est déjà commandé
        // aujourd'hui, dépasse le budget saisi.
        var depassementBudget = 0m;
        if (_budgetJour is { } budget)
        {
            // Only retained lines count toward the basket amount, even though candidates can
            // include other lines with a quantity.
            var montantBon = candidates.Where(EstRetenue).Sum(l => l.MontantLigne);
            // Example: 30,000 already ordered plus a 25,000 basket against a 50,000 budget is
            // 5,000 over.
            var total = _dejaCommandeAujourdhui + montantBon;
            if (total > budget)
            {
                depassementBudget = total - budget;
                // In call mode, the message speaks of this order alone. Otherwise it speaks of the
                // whole day's total.
                if (IsModeAppel)
                    points.Add(new PointVerif(3,
                        $"Budget dépassé de {depassementBudget.ToString("N0", ci)} DA avec ce bon",
                        $"Budget dépassé de {depassementBudget.ToString("N0", ci)} DA avec ce bon : "
                        + $"ce bon {montantBon.ToString("N0", ci)}"
                        + (_dejaCommandeAujourdhui > 0 ? $" + {_dejaCommandeAujourdhui.ToString("N0", ci)} déjà commandés" : "")
                        + $" pour {budget.ToString("N0", ci)} DA."));
                else
                    points.Add(new PointVerif(3,
                        $"Budget du jour dépassé de {depassementBudget.ToString("N0", ci)} DA",
                        $"Budget du jour dépassé de {depassementBudget.ToString("N2", ci)} DA : "
                        + $"la journée fait {total.ToString("N2", ci)} DA"
                        + (_dejaCommandeAujourdhui > 0 ? $" (dont {_dejaCommandeAujourdhui.ToString("N2", ci)} déjà commandés)" : "")
                        + $" pour {budget.ToString("N2", ci)} DA."));
            }
        }
        // 7) SOUS LE FRANCO d'un grossiste (hors flux tendu). Si le budget est
        // déjà dépassé, un point supplémentaire signale que compléter au
        // franco creuserait le dépassement.
        var parGrossiste = candidates.GroupBy(CibleDe)
            .Select(g => (grossiste: g.Key, total: g.Where(EstRetenue).Sum(l => l.MontantLigne))).ToList();
        var sousFranco = parGrossiste.Where(x =>
            _francos.TryGetValue(x.grossiste, out var f) && f > 0 && x.total > 0 && x.total < f).ToList();
        // In just-in-time mode (flux tendu), missing the franco is accepted, and the conflict
        // point below is not raised either.
        if (sousFranco.Count > 0 && !EstFluxTendu)
        {
            var f0 = sousFranco[0];
            points.Add(new PointVerif(4,
                $"Franco {NomDe(f0.grossiste)} : manque {(_francos[f0.grossiste] - f0.total).ToString("N2", ci)}{Plus(sousFranco.Count)}",
                $"Sous le franco du grossiste :\n" + string.Join("\n", sousFranco.Select(x =>
                    $"• {NomDe(x.grossiste)} : {x.total.ToString("N2", ci)} DA — il manque {(_francos[x.grossiste] - x.total).ToString("N2", ci)} DA"))));
            // Raised only when a basket is below the franco and the day's budget is already
            // exceeded, since topping up would widen the overrun.
            if (depassementBudget > 0)
                points.Add(new PointVerif(5,
                    "Franco et budget incompatibles",
                    "Franco et budget ne tiennent pas ensemble : compléter au franco creuserait le dépassement. Soit vous acceptez le transport (ou un bon plus tard), soit vous relevez le budget du jour."));
        }
        // OrderBy is a stable sort, so points of equal gravity keep the order they were added in.
        // That keeps uncovered demand (1) before stock-outs (2) at gravity 0.
        return points.OrderBy(p => p.Gravite).ToList();
    }
}
