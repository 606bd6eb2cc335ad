/*
 * Assigns each order line to the wholesaler with the lowest net price and leaves it with the
 * default wholesaler when the gap is 2 % or less. It then sends back the lines of any order that
 * falls below its franco threshold and writes a summary into RepartitionInfo.
 * RepartirAuMoinsCherAsync reads conditions and promotions off the UI thread. It sets targets and
 * builds the message inside one dispatcher call. It then applies supplier conditions and
 * recomputes suggestions, totals and validation. ToutChezLeGrossiste clears every manual target,
 * and QteJugee gives the quantity used for every price comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;
using System.Windows;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>
    /// Suggestion : chaque produit va chez le grossiste le moins cher au net (UG et remises
    /// comprises, offres valables ce jour). Le grossiste par défaut garde la ligne tant que
    /// l'écart avec le mieux placé ne dépasse pas 2 %.
    ///
    /// Un bon qui n'atteint pas son franco est repris par le moins cher des grossistes dont
    /// le bon tient (sinon par le grossiste par défaut).
    /// </summary>
    private async Task RepartirAuMoinsCherAsync()
    {
        // Only lines with an ordered or suggested quantity take part; with none, the method
        // returns before reading anything, and RepartitionInfo keeps its previous value.
        var lignes = Lignes
            .Where(l => l.QteCommandee > 0 || l.QteSuggere > 0)
            .ToList();
        if (lignes.Count == 0)
        {
            return;
        }

        Dictionary<Guid, List<(Guid Id, string Nom, ConditionsAchat C)>> tous;
        Dictionary<Guid, List<PromotionGrossisteSet>> promos;
        try
        {
            // Both reads share one try, so a failure in either shows a warning and returns before
            // any line is modified.
            tous = await _repository.GetConditionsTousGrossistesAsync(
                lignes.Select(l => l.ProduitId).ToList());
            promos = await _repository.GetPromotionsProduitsAsync(lignes.Select(l => l.ProduitId).ToList());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Les conditions des grossistes n'ont pas pu être lues : " + ex.Message,
                "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On ne répartit que vers les grossistes effectivement proposés à l'opérateur.
        var actifs = _fournisseursFiltre.Select(f => f.Id).ToHashSet();

        // With no selected supplier the default becomes Guid.Empty, so the 2 % rule only keeps a
        // line when an offer carries that id.
        var defaut = _selectedFournisseurId ?? Guid.Empty;

        // Un grossiste qui a une offre valable sur un produit absent de son catalogue devient
        // candidat pour ce produit.
        foreach (var (produitId, offres) in promos)
        {
            // Only offers with a positive tariff price that are valid today add a candidate;
            // Distinct keeps one entry per supplier per product.
            foreach (var fo in offres.Where(o => o.PrixTarif is > 0 && o.EstValable(DateTime.Today)).Select(o => o.FournisseurId).Distinct())
            {
                if (!tous.TryGetValue(produitId, out var liste))
                {
                    tous[produitId] = liste = new();
                }
                if (liste.Any(x => x.Id == fo))
                {
                    continue;
                }
                // The added entry uses zero figures and today's date, so it passes the 60-day test
                // below; its net comes from NetAvecOffres with the promotions.
                liste.Add((fo, NomDe(fo), new ConditionsAchat(0, 0, TypeBonus.Ristourne, 0, DateTime.Today, 0, 1m, false, 0, null)));
            }
        }

        var economie = 0m;
        var deplacees = 0;

        // Runs synchronously on the WPF dispatcher, so the line and RepartitionInfo property
        // changes happen on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var l in lignes)
            {
                if (!tous.TryGetValue(l.ProduitId, out var offres))
                {
                    continue;
                }
                var q = QteJugee(l);
                var echu = DateTime.Today.AddDays(-60); // une facture plus ancienne ne compte plus, sauf offre en cours
                // A supplier is ranked only if it is active, not out of stock for this line, and
                // is either the default, was invoiced within 60 days, or has any promotion for the
                // product; zero nets are dropped and the rest sorted from cheapest.
                var classement = offres
                    .Where(o => actifs.Contains(o.Id) && !l.FournisseursEnRupture.Contains(o.Id)
                        && (o.Id == defaut || o.C.Date >= echu
                            || (promos.GetValueOrDefault(l.ProduitId)?.Any(p => p.FournisseurId == o.Id) ?? false)))
                    .Select(o => (o.Id, Net: NetAvecOffres(o.C, promos.GetValueOrDefault(l.ProduitId), o.Id, q)))
                    .Where(o => o.Net > 0)
                    .OrderBy(o => o.Net)
                    .ToList();

                if (classement.Count == 0)
                {
                    continue;
                }

                // Le grossiste par défaut reste le choix quand il n'est pas éloigné du mieux placé
                // de plus de 2 %.
                var meilleur = classement[0];
                // When the default is not in the ranking this yields a default tuple with Net 0,
                // which is why every later use of choixDefaut tests Net > 0.
                var choixDefaut = classement.FirstOrDefault(o => o.Id == defaut);
                // Example: default net 100, best 98.5; 98.5 > 98, so the default keeps the line;
                // with a best of 97 the line moves.
                if (choixDefaut.Net > 0 && meilleur.Id != defaut && meilleur.Net > choixDefaut.Net * 0.98m)
                {
                    meilleur = choixDefaut;
                }

                // The saving is counted only when the default has a net price. It is taken over q
                // plus the Item2 returned by MeilleureOffre.
                if (meilleur.Id != defaut && choixDefaut.Net > 0)
                {
                    var c = offres.First(o => o.Id == meilleur.Id).C;
                    var qteRecue = q + MeilleureOffre(c, promos.GetValueOrDefault(l.ProduitId), meilleur.Id, q).Item2;
                    economie += (choixDefaut.Net - meilleur.Net) * qteRecue;
                }

                // The move count is taken before the franco pass, which can decrement it again.
                if (meilleur.Id != defaut)
                {
                    deplacees++;
                }
                l.FournisseurCibleId = meilleur.Id;
                l.CibleManuelle = meilleur.Id != defaut;
                l.BonusRepris = true; // le prix affiché suit maintenant le grossiste choisi

                // Example: best 90, default 100 gives "10 % moins cher"; without a default net,
                // the reason says whether the default is out of stock or was never bought from.
                l.RaisonCible = meilleur.Id == defaut
                    ? null
                    : choixDefaut.Net > 0
                        ? $"{(1m - meilleur.Net / choixDefaut.Net) * 100:0.#} % moins cher que {NomDe(defaut)} au net (UG et remises comprises) : {meilleur.Net:0.00} DA contre {choixDefaut.Net:0.00} DA la boîte"
                        : l.FournisseursEnRupture.Contains(defaut)
                            ? $"en rupture chez {NomDe(defaut)} : {NomDe(meilleur.Id)} est le grossiste connu le moins cher ({meilleur.Net:0.00} DA la boîte)"
                            : $"jamais acheté chez {NomDe(defaut)} : {NomDe(meilleur.Id)} est le grossiste connu le moins cher ({meilleur.Net:0.00} DA la boîte)";
            }

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var franco = new List<string>();
            var surcout = 0m;

            // Les bons qui n'atteignent pas leur franco : leurs lignes passent au moins cher des
            // grossistes dont le bon tient, sinon au grossiste par défaut.
            var groupes = lignes
                .Where(l => l.CibleManuelle && l.FournisseurCibleId is Guid)
                .GroupBy(l => l.FournisseurCibleId!.Value)
                .ToList();
            foreach (var grp in groupes)
            {
                // A supplier with no franco entry, or one of zero or less, keeps its lines
                // whatever their total.
                if (!_francos.TryGetValue(grp.Key, out var seuil) || seuil <= 0)
                {
                    continue;
                }
                // The total uses the offer-based invoice amount when the supplier's conditions are
                // known for the product, otherwise the line's MontantLigne.
                var total = grp.Sum(l => tous.TryGetValue(l.ProduitId, out var offresG) && offresG.FirstOrDefault(x => x.Id == grp.Key).C is { } cg
                    ? MontantFactureAvecOffres(cg, promos.GetValueOrDefault(l.ProduitId), grp.Key, QteJugee(l))
                    : l.MontantLigne);
                // Example: franco 5000, total 4200: every line of this group is reassigned.
                if (total >= seuil)
                {
                    continue;
                }
                // Holding suppliers are the other targets with no franco, a non-positive franco,
                // or a MontantLigne sum at or above it, plus the default, which Append always
                // adds.
                var tiennent = lignes.Where(l => l.FournisseurCibleId is { } f && f != grp.Key)
                    .GroupBy(l => l.FournisseurCibleId!.Value)
                    .Where(gg => gg.Key == defaut || !_francos.TryGetValue(gg.Key, out var f2) || f2 <= 0 || gg.Sum(x => x.MontantLigne) >= f2)
                    .Select(gg => gg.Key)
                    .Append(defaut)
                    .ToHashSet();
                foreach (var l in grp)
                {
                    var q = QteJugee(l);
                    var coteActuelle = tous.TryGetValue(l.ProduitId, out var offresL) && offresL.FirstOrDefault(x => x.Id == grp.Key).C is { } ca
                        ? MontantFactureAvecOffres(ca, promos.GetValueOrDefault(l.ProduitId), grp.Key, q)
                        : l.MontantLigne;
                    var alt = (tous.GetValueOrDefault(l.ProduitId) ?? new())
                        .Where(x => tiennent.Contains(x.Id) && actifs.Contains(x.Id) && !l.FournisseursEnRupture.Contains(x.Id))
                        .Select(x => (F: x.Id, C: x.C, Net: NetAvecOffres(x.C, promos.GetValueOrDefault(l.ProduitId), x.Id, q)))
                        .Where(x => x.Net > 0)
                        .OrderBy(x => x.Net)
                        .FirstOrDefault();
                    // When no holding supplier has a positive net, the tuple is default and alt.F
                    // is Guid.Empty, so the line falls back to the default.
                    var cible = alt.F != Guid.Empty ? alt.F : defaut;
                    decimal coteCible;
                    if (alt.F == Guid.Empty)
                    {
                        var dc = (tous.GetValueOrDefault(l.ProduitId) ?? new()).FirstOrDefault(x => x.Id == defaut).C;
                        // Without the default's conditions for the product, the cost is taken as
                        // unchanged and adds nothing to the surcharge.
                        coteCible = dc != null ? MontantFactureAvecOffres(dc, promos.GetValueOrDefault(l.ProduitId), defaut, q) : coteActuelle;
                    }
                    else
                    {
                        coteCible = MontantFactureAvecOffres(alt.C, promos.GetValueOrDefault(l.ProduitId), cible, q);
                    }
                    // The surcharge sums the signed differences, while only the positive ones are
                    // taken off the estimated saving.
                    surcout += coteCible - coteActuelle;
                    economie -= Math.Max(0, coteCible - coteActuelle);
                    l.FournisseurCibleId = cible;
                    l.CibleManuelle = cible != defaut;
                    l.RaisonCible = cible == defaut
                        ? null
                        : $"le bon de {NomDe(grp.Key)} n'atteignait pas son franco : {NomDe(cible)} est le moins cher des grossistes dont le bon le tient ({alt.Net:0.00} DA la boîte)";
                    if (cible == defaut)
                    {
                        // A line sent back to the default no longer counts as moved.
                        deplacees--;
                    }
                }
                franco.Add($"{NomDe(grp.Key)} ({total.ToString("N0", culture)} DA pour un franco de {seuil.ToString("N0", culture)})");
            }

            // Les francos non saisis, pour avertir l'utilisateur.
            var sansFranco = lignes.Where(l => l.CibleManuelle && l.FournisseurCibleId is { } f && !_francos.ContainsKey(f))
                .Select(l => NomDe(l.FournisseurCibleId!.Value))
                .Distinct()
                .ToList();

            // The default order's own franco is only checked when some other order missed its
            // franco.
            if (franco.Count > 0 && _francos.TryGetValue(defaut, out var francoDefaut) && francoDefaut > 0)
            {
                var totalDefaut = lignes.Where(l => !l.CibleManuelle)
                    .Sum(l => tous.TryGetValue(l.ProduitId, out var offres) && offres.FirstOrDefault(x => x.Id == defaut).C is { } cd
                        ? MontantFactureAvecOffres(cd, promos.GetValueOrDefault(l.ProduitId), defaut, QteJugee(l))
                        : l.MontantLigne);
                if (totalDefaut < francoDefaut)
                {
                    franco.Add($"(le bon de {NomDe(defaut)} reste sous son franco : il manque {(francoDefaut - totalDefaut).ToString("N0", culture)} DA)");
                }
            }

            var nbBons = GrossistesDuBon().Count;
            // The message is built from three parts: moves and saving, the francos missed with
            // their surcharge, and the suppliers whose franco is missing.
            RepartitionInfo = (deplacees <= 0
                    ? "Le grossiste par défaut est déjà le moins cher sur toutes les lignes connues."
                    : $"{deplacees} ligne(s) envoyée(s) chez un grossiste moins cher — {nbBons} bon(s)"
                        + (economie > 0 ? ", économie estimée " + economie.ToString("N2", culture) + " DA (nets de la dernière facture)." : "."))
                + (franco.Count > 0
                    ? " Franco non atteint, lignes reprises par le moins cher des grossistes dont le bon tient (sinon " + NomDe(defaut) + ") : "
                        + string.Join(", ", franco)
                        + (surcout > 0 ? ", surcoût " + surcout.ToString("N2", culture) + " DA." : ".")
                    : "")
                + (sansFranco.Count > 0 ? " Franco à saisir au pied pour : " + string.Join(", ", sansFranco) + "." : "");
            RaisePropertyChanged(nameof(EstReparti));
        });

        // Runs after the targets are set, since it is passed the lines whose targets were just
        // changed.
        await AppliquerConditionsFournisseurAsync(lignes);

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Only lines whose QteSaisie is false have their suggestions recalculated.
            RecalculerSuggestions(lignes.Where(l => !l.QteSaisie).ToList());
            RecomputeTotals();
            RaiseValidation();
        });
    }

    private static decimal NetA(ConditionsAchat c, decimal q) => c.NetA(q);

    /// <summary>
    /// A line with an ordered quantity uses it, otherwise the suggestion. The result is at least 1,
    /// so 0 or 0.4 both become 1.
    /// </summary>
    internal static decimal QteJugee(LigneCommandeSet l)
    {
        return Math.Max(1m, l.QteCommandee > 0 ? l.QteCommandee : l.QteSuggere);
    }

    /// <summary>
    /// Clears every manual target so the lines go back to the default wholesaler.
    /// FournisseurCibleId is left as it is.
    /// </summary>
    private void ToutChezLeGrossiste()
    {
        foreach (var l in Lignes.Where(l => l.CibleManuelle))
        {
            l.CibleManuelle = false;
            l.RaisonCible = null;
            l.BonusRepris = true;
        }
        RepartitionInfo = null;
        RaisePropertyChanged(nameof(EstReparti));
        // The task is not awaited, so RaiseValidation runs right after it starts rather than after
        // the conditions are applied.
        _ = AppliquerConditionsFournisseurAsync(Lignes.ToList());
        RaiseValidation();
    }
}
