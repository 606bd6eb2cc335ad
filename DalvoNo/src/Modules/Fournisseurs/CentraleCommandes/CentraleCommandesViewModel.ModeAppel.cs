using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>Mode appel : saisie du bon d'un seul grossiste.</summary>
    public bool IsModeAppel
    {
        get => _isModeAppel;
        private set
        {
            if (SetProperty(ref _isModeAppel, value))
            {
                RafraichirCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(LibelleValider));
                RaisePropertyChanged(nameof(LibelleValiderSeul));
                RaisePropertyChanged(nameof(BadgeValider));
                ReconstruireLignesAppel();
                RecomputeTotals();
            }
        }
    }

    public string? AppelFournisseurNom
    {
        get => _appelFournisseurNom;
        private set => SetProperty(ref _appelFournisseurNom, value);
    }

    public decimal AppelSolde
    {
        get => _appelSolde;
        private set
        {
            if (SetProperty(ref _appelSolde, value))
            {
                RaisePropertyChanged(nameof(SoldeProjete));
                RaisePropertyChanged(nameof(AppelSoldeTexte));
                RaisePropertyChanged(nameof(SoldeProjeteTexte));
            }
        }
    }

    public DateTime? AppelEcheance
    {
        get => _appelEcheance;
        private set => SetProperty(ref _appelEcheance, value);
    }

    /// <summary>Solde projeté chez ce grossiste : solde, bons en cours et montant du bon.</summary>
    public decimal SoldeProjete => _appelSolde + _appelBonsEnCours + TotalMontant;

    /// <summary>Franco du compte grossiste en cours (Mode Appel), info brute.</summary>
    public string? AppelFrancoInfo
    {
        get
        {
            if (!IsModeAppel || _selectedFournisseurId is not { } fId || !_francos.TryGetValue(fId, out var f) || f <= 0)
            {
                return null;
            }
            var c = System.Globalization.CultureInfo.CurrentCulture;
            return TotalMontant >= f
                ? $"Franco {f.ToString("N0", c)} atteint ✓"
                : $"Franco {f.ToString("N0", c)} · il manque {(f - TotalMontant).ToString("N2", c)} DA";
        }
    }

    public bool AppelFrancoAtteint =>
        _selectedFournisseurId is not { } fId || !_francos.TryGetValue(fId, out var f) || f <= 0 || TotalMontant >= f;

    /// <summary>Le mode appel ne demande que le grossiste.</summary>
    private bool CanEntrerModeAppel() => _selectedFournisseurId is { } f && f != Guid.Empty;

    private async System.Threading.Tasks.Task EntrerModeAppelAsync()
    {
        if (!CanEntrerModeAppel())
        {
            _ = MessageBox.Show("Choisissez d'abord le grossiste dans « Commander au nom de » pour démarrer l'appel.",
                "Mode appel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await PopulateLignesAsync(false);
        await ChargerEnteteAppelAsync();
        _ = Application.Current.Dispatcher.Invoke(() => IsModeAppel = true);
    }

    /// <summary>L'en-tête du bon : ce grossiste, sa situation.</summary>
    private async System.Threading.Tasks.Task ChargerEnteteAppelAsync()
    {
        if (_selectedFournisseurId is not { } id || id == Guid.Empty)
        {
            return;
        }
        var entete = await _repository.GetCompteGrossisteAsync(id);
        // The grossiste may have changed during the await; applying this header would then show
        // another account's balance, so the result is dropped.
        if (id != _selectedFournisseurId) // le grossiste a bougé pendant la requête
        {
            return;
        }
        // The header fields are set on the UI thread, followed by explicit notifications, because
        // _appelBonsEnCours and _appelFacturesEchues are plain fields that raise nothing by
        // themselves.
        Application.Current.Dispatcher.Invoke(() =>
        {
            AppelFournisseurNom = entete.Nom;
            _appelBonsEnCours = entete.BonsEnCours;
            AppelSolde = entete.Solde;
            AppelEcheance = entete.ProchaineEcheance;
            _appelFacturesEchues = entete.ADesFacturesEchues;
            RaisePropertyChanged(nameof(SoldeProjete));
            RaisePropertyChanged(nameof(SoldeProjeteTexte));
            RaisePropertyChanged(nameof(EcheanceDepassee));
            ReconstruireLignesAppel();
            RecomputeTotals();
        });
        // En arrière-plan.
        _ = ChargerMeilleurAilleursAsync(id);
    }

    /// <summary>Reporte une préparation sur les lignes du bon : une ligne déjà présente reprend la saisie
    /// préparée, les autres lignes commandées sont insérées en tête.</summary>
    private void ReporterPreparation(System.Collections.Generic.IReadOnlyList<LigneCommandeSet> prepare)
    {
        if (prepare is null || prepare.Count == 0)
        {
            return;
        }
        // On reporte la préparation sur les lignes existantes plutôt que de doubler.
        var editees = Lignes.GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.First());
        var nouvelles = new System.Collections.Generic.List<LigneCommandeSet>();
        foreach (var p in prepare)
        {
            if (editees.TryGetValue(p.ProduitId, out var l))
            {
                // The flag is set while the prepared values are copied, so that line change
                // handlers do not echo each assignment; finally clears it even if a setter throws.
                _applicationConditions = true;
                try
                {
                    // The quantity is copied only when the preparation holds a keyed-in value;
                    // otherwise the line keeps its current quantity.
                    if (p.QteSaisie)
                    {
                        l.QteCommandee = p.QteCommandee;
                    }

                    l.QteSaisie = p.QteSaisie;
                    l.Disponibilite = p.Disponibilite;
                    l.RemiseSupplementaire = p.RemiseSupplementaire;
                    l.CibleManuelle = p.CibleManuelle;
                    l.FournisseurCibleId = p.FournisseurCibleId;
                    l.RaisonCible = p.RaisonCible;
                    // A bonus marked as carried over is left as it is on the line; only an
                    // explicit bonus from the preparation overwrites it.
                    if (!p.BonusRepris)
                    {
                        l.BonusRepris = false;
                        l.TypeBonus = p.TypeBonus;
                        l.ValeurBonus = p.ValeurBonus;
                    }
                }
                finally
                {
                    _applicationConditions = false;
                }
            }
            else if (p.QteCommandee > 0)
            {
                // Unsubscribing first ensures the handler is attached exactly once, even if this
                // line was already subscribed.
                p.PropertyChanged -= OnLignePropertyChanged;
                p.PropertyChanged += OnLignePropertyChanged;
                nouvelles.Add(p);
            }
        }
        // Inserting in reverse order at index 0 places the new lines at the top in the same order
        // as the preparation.
        for (var i = nouvelles.Count - 1; i >= 0; i--)
        {
            Lignes.Insert(0, nouvelles[i]);
        }
        RecomputeTotals();
        VersionLignes++;
    }

    private void QuitterModeAppel()
    {
        IsModeAppel = false;
        // Empty lines are only pruned when the screen shows needs only; otherwise every line is
        // kept.
        if (!BesoinsSeulement)
        {
            return;
        }
        // Consultation : les lignes sans besoin ni commande sont retirées.
        var vides = Lignes.Where(l => l.QteCommandee <= 0 && l.QteSuggere <= 0).ToList();
        if (vides.Count == 0)
        {
            return;
        }
        foreach (var l in vides)
        {
            // Lines removed from the collection are unsubscribed so that they no longer trigger
            // recalculations.
            l.PropertyChanged -= OnLignePropertyChanged;
        }

        System.Collections.Generic.List<LigneCommandeSet> vivantes = Lignes.Except(vides).ToList();
        // The selection is cleared before the replacement so that it never points to a line
        // outside the grid.
        if (SelectedLigne is not null && vides.Contains(SelectedLigne))
        {
            SelectedLigne = null;
        }
        Lignes.ReplaceAll(vivantes);
        RecomputeTotals();
    }

    // ── Net et montants chez un grossiste, offres produit comprises ───────────

    /// <summary>Net par boîte d'une ligne chez ce grossiste pour la quantité <paramref name="q"/>,
    /// offres produit actives comprises.</summary>
    internal static decimal NetAvecOffres(ConditionsAchat c, IEnumerable<PromotionGrossisteSet>? offres,
        Guid fournisseurId, decimal q) => MeilleureOffre(c, offres, fournisseurId, q).net;

    /// <summary>Meilleur net par boîte chez ce grossiste et les gratuits qui l'accompagnent : conditions
    /// du grossiste, remplacées par une offre produit active dès que son net est plus bas.</summary>
    internal static (decimal net, decimal offre) MeilleureOffre(ConditionsAchat c, IEnumerable<PromotionGrossisteSet>? offres,
        Guid fournisseurId, decimal q)
    {
        // Without a positive tarif the grossiste's own conditions give no net and no free boxes,
        // so any positive offer net below can replace them.
        var net = c.Tarif > 0 ? c.NetA(q) : 0m;
        // Gratuits des conditions du grossiste : offre « payées + gratuites », sinon bonus en pourcentage.
        var offre = c.Tarif <= 0 ? 0m
            : c.OffrePayees > 0 ? LigneCommandeSet.GratuitesOffre(q, c.OffreGratuites, c.OffrePayees)
            : c.TypeBonus == TypeBonus.UG_Pourcent ? Math.Floor(q * c.ValeurBonus)
            : 0m;
        if (offres is null)
        {
            return (net, offre);
        }

        foreach (var o in offres.Where(o => o.FournisseurId == fournisseurId && o.EstValable(DateTime.Today) && q >= o.PalierMin))
        {
            var baseOffre = o.PrixTarif is > 0m ? o.PrixTarif.Value : c.Tarif; // prix propre de l'offre, sinon tarif du grossiste
            if (baseOffre <= 0)
            {
                continue;
            }

            // For UG_Qte the offer's ValeurBonus is a free count per BoitesPayees paid and is
            // turned into free boxes for q; for the other bonus types the value is passed as is.
            var bonus = o.TypeBonus == TypeBonus.UG_Qte ? LigneCommandeSet.GratuitesOffre(q, o.ValeurBonus, o.BoitesPayees) : o.ValeurBonus;
            var netOffre = LigneCommandeSet.Arrondi(
                LigneCommandeSet.NetParBoite(baseOffre, o.TypeBonus, bonus, q) * (1m - o.RemiseSupplementaire) * c.FacteurRemisePiece);
            // An offer is kept only if its net is positive and lower than the best so far; a zero
            // grossiste net counts as "no price yet", so the first positive offer wins.
            if (netOffre > 0 && (net <= 0 || netOffre < net))
            {
                net = netOffre;
                // The free boxes reported must belong to the same source as the net, so they are
                // replaced together; an offer with no unit bonus yields zero free boxes.
                offre = o.TypeBonus == TypeBonus.UG_Qte ? bonus
                    : o.TypeBonus == TypeBonus.UG_Pourcent ? Math.Floor(q * o.ValeurBonus)
                    : 0;
            }
        }
        return (net, offre);
    }

    /// <summary>Montant facturé d'une ligne chez ce grossiste pour <paramref name="q"/> : celui des
    /// conditions du grossiste, ou celui de l'offre produit active dont le net est plus bas.</summary>
    internal static decimal MontantFactureAvecOffres(ConditionsAchat c, IEnumerable<PromotionGrossisteSet>? offres,
        Guid fournisseurId, decimal q)
    {
        var montant = c.Tarif > 0 ? MontantFacture(c, q) : 0m;
        if (offres is null)
        {
            return montant;
        }

        // A zero net means the grossiste has no tarif, so the first positive offer sets the amount,
        // as in MeilleureOffre.
        var net = c.Tarif > 0 ? c.NetA(q) : 0m;
        foreach (var o in offres.Where(o => o.FournisseurId == fournisseurId && o.EstValable(DateTime.Today) && q >= o.PalierMin))
        {
            var baseOffre = o.PrixTarif is > 0m ? o.PrixTarif.Value : c.Tarif; // même règle que pour le net
            if (baseOffre <= 0)
            {
                continue;
            }

            var bonus = o.TypeBonus == TypeBonus.UG_Qte ? LigneCommandeSet.GratuitesOffre(q, o.ValeurBonus, o.BoitesPayees) : o.ValeurBonus;
            var netOffre = LigneCommandeSet.Arrondi(
                LigneCommandeSet.NetParBoite(baseOffre, o.TypeBonus, bonus, q) * (1m - o.RemiseSupplementaire) * c.FacteurRemisePiece);
            if (netOffre > 0 && (net <= 0 || netOffre < net))
            {
                net = netOffre;
                // The billed amount uses the offer's base price before unit bonuses: free boxes
                // lower the net per box but are not billed, while a percentage bonus, clamped to
                // 0..1, reduces the invoice directly.
                montant = LigneCommandeSet.Arrondi(q * baseOffre * (1m - (o.TypeBonus == TypeBonus.UG_Pourcent ? Math.Clamp(o.ValeurBonus, 0m, 1m) : 0m)) * (1m - o.RemiseSupplementaire) * c.FacteurRemisePiece);
            }
        }
        return montant;
    }

    /// <summary>Montant facturé d'une condition pour <paramref name="q"/> : tarif, bonus en pourcentage
    /// (borné entre 0 et 1) et facteur de remise pièce, arrondi.</summary>
    internal static decimal MontantFacture(ConditionsAchat c, decimal q)
        => LigneCommandeSet.Arrondi(q * c.Tarif * (1m - (c.TypeBonus == TypeBonus.UG_Pourcent
            ? Math.Clamp(c.ValeurBonus, 0m, 1m) : 0m)) * c.FacteurRemisePiece);

    /// <summary>Charge en arrière-plan les conditions et promotions de tous les grossistes pour les lignes
    /// du bon, puis signale pour chaque ligne un meilleur prix ailleurs.</summary>
    private async System.Threading.Tasks.Task ChargerMeilleurAilleursAsync(Guid enLigne)
    {
        try
        {
            // The list is copied on the calling thread so the later UI loop works on the same
            // lines even if Lignes changes during the queries.
            var lignes = Lignes.Where(l => l.QteSuggere > 0 || l.QteCommandee > 0).ToList();
            if (lignes.Count == 0)
            {
                return;
            }
            var tous = await _repository.GetConditionsTousGrossistesAsync(lignes.Select(l => l.ProduitId).ToList());
            var promos = await _repository.GetPromotionsProduitsAsync(lignes.Select(l => l.ProduitId).ToList());
            Application.Current.Dispatcher.Invoke(() =>
            {
                _conditionsTous = tous;
                _promosTous = promos;
                foreach (var l in lignes)
                {
                    MettreAJourMieuxAilleurs(l, enLigne);
                }
                VersionLignes++;
            });
        }
        catch
        {
            // comparatif indicatif : un échec laisse l'affichage tel quel
        }
    }

    // ── Mode Appel : lignes et conditions du grossiste de l'en-tête ───────────

    /// <summary>Reconstruit la grille du mode appel : lignes ciblées sur le grossiste ouvert, leurs
    /// disponibilités chez lui recalculées, et compte des lignes restant chez d'autres grossistes.</summary>
    private void ReconstruireLignesAppel()
    {
        if (!IsModeAppel)
        {
            LignesAppel.Clear();
            NbAutresGrossistes = 0;
            return;
        }
        var cible = _selectedFournisseurId ?? Guid.Empty;
        var filtrees = Lignes.Where(l => CibleDe(l) == cible).ToList();
        var nom = NomDe(cible);
        // Restoring availability changes properties that would otherwise trigger the line handlers
        // during the rebuild.
        _applicationConditions = true; // pas d'écho pendant le rafraîchissement des disponibilités
        try
        {
            // An availability recorded for another grossiste is not relevant here and is reset
            // before this one's state is computed.
            foreach (var l in filtrees.Where(l => l.Disponibilite is not DisponibiliteFournisseur.DISPONIBLE
                && l.DisponibiliteChez is { } chez && chez != cible))
            {
                l.Disponibilite = DisponibiliteFournisseur.DISPONIBLE;
                l.DisponibiliteChez = null;
            }
            foreach (var l in filtrees.Where(l => l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE))
            {
                // An announcement counts as fresh if it is at most 7 days old or absent. Example:
                // seen 9 days ago gives QuotaAncienJours = 9 when a quota is known.
                var frais = !l.DatesAnnonces.TryGetValue(cible, out var vu) || (DateTime.Today - vu.Date).TotalDays <= 7;
                l.QuotaAncienJours = frais || !l.QuotasConnus.ContainsKey(cible) ? null : (int)(DateTime.Today - vu.Date).TotalDays;
                if (frais && l.QuotasConnus.TryGetValue(cible, out var quotaVu))
                {
                    l.Disponibilite = DisponibiliteFournisseur.DISPONIBLE_QUOTA; // quota connu : on l'applique
                    // The quantity is only capped when the user has not keyed it in and this quota
                    // has not already been served, so user input and delivered quotas are never
                    // overwritten.
                    if (!l.QteSaisie && quotaVu > 0 && quotaVu < l.QteCommandee && !l.QuotasServis.Contains(cible))
                    {
                        l.QteCommandee = quotaVu; // besoin > quota connu → on prépare le quota seul
                        l.QteSaisie = true;
                    }
                }
                else if (l.FournisseursEnRupture.Contains(cible))
                {
                    l.Disponibilite = l.QuotasServis.Contains(cible) ? DisponibiliteFournisseur.DISPONIBLE_QUOTA : DisponibiliteFournisseur.RUPTURE;
                }
                // The announcement age is shown only for constrained availability; a line that is
                // simply available gets null.
                l.AgeAnnonceJours = l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE || !l.DatesAnnonces.TryGetValue(cible, out var u) ? null : (int)(DateTime.Today - u.Date).TotalDays;
                if (l.Disponibilite != DisponibiliteFournisseur.DISPONIBLE)
                {
                    // This marks the grossiste the status refers to, so that a later rebuild for
                    // another grossiste resets it.
                    l.DisponibiliteChez = cible;
                }
            }
        }
        finally
        {
            _applicationConditions = false;
        }
        LignesAppel.ReplaceAll(filtrees);
        RecomputeTotals();
        // Only lines still carrying a need or an order are counted for other grossistes; empty
        // lines are not counted.
        NbAutresGrossistes = Lignes.Count(l => CibleDe(l) != cible && (l.QteCommandee > 0 || l.QteSuggere > 0));
        // Sélection hors grille : le panneau resterait chargé de l'autre grossiste
        if (SelectedLigne is not null && !filtrees.Contains(SelectedLigne))
        {
            SelectedLigne = null;
        }
    }

    /// <summary>Ramène chez le grossiste ouvert les lignes ciblées sur d'autres grossistes.</summary>
    private async System.Threading.Tasks.Task ReprendreIciAsync()
    {
        if (_selectedFournisseurId is not { } enLigne || enLigne == Guid.Empty)
        {
            return;
        }

        var aAutrui = Lignes.Where(l => CibleDe(l) != enLigne && (l.QteCommandee > 0 || l.QteSuggere > 0)).ToList();
        foreach (var l in aAutrui)
        {
            // Lines taken over drop their manual target and reason, and BonusRepris keeps their
            // bonus from being overwritten by a later preparation.
            l.CibleManuelle = false;
            l.RaisonCible = null;
            l.FournisseurCibleId = enLigne;
            l.BonusRepris = true;
        }

        await AppliquerConditionsFournisseurAsync(aAutrui);
        Application.Current.Dispatcher.Invoke(() =>
        {
            ReconstruireLignesAppel(); // elles viennent du reliquat → les voici dans votre bon
            RaiseValidation();
            RecomputeTotals();
        });
    }

    /// <summary>Majorer la ligne à son prochain palier.</summary>
    public Prism.Commands.DelegateCommand<LigneCommandeSet> PasserAuPalierCommand { get; }

    private void PasserAuPalier(LigneCommandeSet? l)
    {
        l ??= SelectedLigne; // sans argument, on reprend la sélection
        // Only an increase is applied: a missing tier, or one not above the current quantity,
        // leaves the line unchanged.
        if (l?.PalierCible is not decimal cible || cible <= l.QteCommandee)
        {
            return;
        }

        // The tier is rounded to the pack size, so the result may land above the tier itself.
        l.QteCommandee = ArrondirAuColis(l, cible); // arrondi au colis
        ReconstruireComparatif(); // le comparatif affiché suit la saisie
    }

    /// <summary>Entrer en mode appel : saisie libre des produits chez le grossiste choisi.</summary>
    public Prism.Commands.DelegateCommand EntrerModeAppelCommand { get; }

    /// <summary>Quitter le mode appel : retour à la consultation des besoins.</summary>
    public Prism.Commands.DelegateCommand QuitterModeAppelCommand { get; }

    public Prism.Commands.DelegateCommand AjouterProduitAppelCommand { get; }

    /// <summary>Produits proposés en mode appel, chargés à la première lecture.</summary>
    public System.Collections.Generic.IEnumerable<ProduitAppelEntry> ProduitsAppel
    {
        get
        {
            _produitsLoader.EnsureLoaded();
            return _produitsAppel;
        }
    }

    /// <summary>Aperçu d'une ligne pour un produit chez le grossiste ouvert, sans l'ajouter au bon.</summary>
    private System.Threading.Tasks.Task<LigneCommandeSet?> BuildApercuAsync(Guid produitId)
        => _repository.BuildLigneAsync(produitId, _selectedFournisseurId ?? Guid.Empty, AppelFournisseurNom, _horizonChoisi);

    /// <summary>Produit choisi pour l'ajout en mode appel.</summary>
    public Guid? ProduitAppelId
    {
        get => _produitAppelId;
        set { if (SetProperty(ref _produitAppelId, value)) AjouterProduitAppelCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>Un produit et un grossiste sont choisis.</summary>
    private bool CanAjouterProduitAppel() =>
        _produitAppelId is { } id && id != Guid.Empty &&
        _selectedFournisseurId is { } f && f != Guid.Empty;

    /// <summary>Ajoute le produit choisi au bon du grossiste ouvert, ou sélectionne sa ligne déjà
    /// présente, puis charge ses conditions en arrière-plan.</summary>
    private async System.Threading.Tasks.Task AjouterProduitAppelAsync()
    {
        if (!CanAjouterProduitAppel())
        {
            return;
        }
        var produitId = _produitAppelId!.Value;
        // Ligne déjà présente : la sélectionner, pas de doublon.
        var existante = Lignes.FirstOrDefault(l => l.ProduitId == produitId);
        if (existante is not null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SelectedLigne = existante;
                ProduitAppelId = null;
            });
            return;
        }

        var ligne = await _repository.BuildLigneAsync(produitId, _selectedFournisseurId!.Value, AppelFournisseurNom, _horizonChoisi);
        if (ligne is null)
        {
            return; // produit inconnu
        }
        Application.Current.Dispatcher.Invoke(() =>
        {
            ligne.PropertyChanged += OnLignePropertyChanged;
            Lignes.Insert(0, ligne);
            ReconstruireLignesAppel();
            SelectedLigne = ligne;
            RecomputeTotals();
            ProduitAppelId = null;
        });
        // The line appears immediately; its grossiste conditions are applied afterwards and are
        // not awaited.
        _ = AppliquerConditionsFournisseurAsync(new[] { ligne }); // en arrière-plan
    }
}
