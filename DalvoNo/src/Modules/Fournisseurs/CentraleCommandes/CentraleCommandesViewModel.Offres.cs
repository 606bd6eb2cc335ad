/*
 * Shows the chosen wholesaler's balance, remembers that wholesaler per workstation, applies each
 * wholesaler's purchase conditions and promotions to order lines, and records new promotions.
 * AppliquerConditionsFournisseurAsync fetches conditions and promotions for each line's target
 * wholesaler, keeping them in _conditionsCache and _promosCache. On the dispatcher it then calls
 * AppliquerConditions for every line, which calls AppliquerOffres to pick the valid offer with the
 * lowest net per box. AjouterPromoAsync saves offers, drops that wholesaler's promotion cache,
 * reapplies conditions to the affected lines and reloads the offer list. The async loads recheck
 * the selection after each await and drop results that no longer match it.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Models;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>Le solde du grossiste choisi est-il échu ?</summary>
    public bool SoldeChoisiEchu { get => _soldeChoisiEchu; private set => SetProperty(ref _soldeChoisiEchu, value); }

    /// <summary>
    /// Builds the balance text as amount due, then due-date part, then open orders; for example,
    /// with no next due date and no open orders the text ends in " · échéance —". Amounts are
    /// formatted N2 in the current culture.
    /// </summary>
    private async Task ChargerSoldeChoisiAsync()
    {
        var id = _selectedFournisseurId ?? Guid.Empty;
        // No wholesaler chosen: the display is cleared and no repository call is made.
        if (id == Guid.Empty) { SoldeChoisiInfo = null; SoldeChoisiEchu = false; return; }
        try
        {
            var c = await _repository.GetCompteGrossisteAsync(id);
            if (id != _selectedFournisseurId) return; // un autre a été choisi entre-temps
            var fr = System.Globalization.CultureInfo.CurrentCulture;
            string ech = c.ProchaineEcheance is { } e
                ? (c.ADesFacturesEchues ? $" · échu depuis le {e:dd/MM/yyyy}" : $" · échéance {e:dd/MM/yyyy}")
                : " · échéance —";
            string ouverts = c.BonsEnCours > 0 ? $" · bons ouverts {c.BonsEnCours.ToString("N2", fr)} DA" : "";
            // ChargerSoldeChoisiAsync peut aboutir HORS du dispatcher UI (retour du await
            // ci-dessus) : l'affichage se met à jour sur le dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                SoldeChoisiInfo = $"{c.SoldeChoisiExige.ToString("N2", fr)} DA" + ech + ouverts;
                SoldeChoisiEchu = c.ADesFacturesEchues;
            });
        }
        catch
        {
            // Any load failure only blanks the text; no error is shown.
            SoldeChoisiInfo = null;
        }
    }

    /// <summary>
    /// Returns the remembered wholesaler only when per-workstation memory is on; an unreadable
    /// settings store yields null, as if nothing were remembered.
    /// </summary>
    private static Guid? LireFournisseurMemorise()
    {
        if (!MemorisationPoste) return null;
        try
        {
            return SettingsService.Load().CentraleFournisseurId;
        }
        catch
        {
            return null;
        }
    }

    private static void MemoriserFournisseur(Guid? id)
    {
        // Null or empty ids are never written.
        if (!MemorisationPoste || id is not { } fid || fid == Guid.Empty) return;
        try
        {
            var settings = SettingsService.Load();
            // Skips the save when the stored id already matches, so the settings are not rewritten
            // on every selection.
            if (settings.CentraleFournisseurId == fid) return;
            settings.CentraleFournisseurId = fid;
            // Save failures are swallowed; remembering the wholesaler is best-effort.
            SettingsService.Save(settings);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A single-line call gets its own token, which is not stored in _prixCts, so it neither
    /// cancels nor can be cancelled by a batch. A multi-line call replaces and cancels the previous
    /// batch so that the most recent one wins.
    /// </summary>
    private async Task AppliquerConditionsFournisseurAsync(IReadOnlyList<LigneCommandeSet> lignes)
    {
        if (lignes == null || lignes.Count == 0) return;
        var cts = new CancellationTokenSource();
        // Plusieurs lignes : une seule requête en vol, la plus RÉCENTE gagne.
        if (lignes.Count > 1)
        {
            // Cancels the batch still in flight before its token source is disposed and replaced.
            _prixCts?.Cancel();
            _prixCts?.Dispose();
            _prixCts = cts;
        }
        try
        {
            // Captured before the awaits so that a change of wholesaler during the fetches can be
            // detected afterwards.
            var defaut = _selectedFournisseurId ?? Guid.Empty;
            // Lines may target different wholesalers; empty targets are skipped and Distinct makes
            // each wholesaler fetched at most once per call.
            var grossistes = lignes.Select(CibleDe).Where(g => g != Guid.Empty).Distinct().ToList();
            var parGrossiste = new Dictionary<Guid, Dictionary<Guid, ConditionsAchat>>();
            var promosParGrossiste = new Dictionary<Guid, Dictionary<Guid, List<PromotionGrossisteSet>>>();
            foreach (var g in grossistes)
            {
                // Cached per wholesaler; in this file only the promotion cache is ever invalidated
                // (by AjouterPromoAsync), never the conditions cache.
                if (!_conditionsCache.TryGetValue(g, out var conditions))
                {
                    conditions = await _repository.GetConditionsChezAsync(g, cts.Token);
                    _conditionsCache[g] = conditions;
                }
                parGrossiste[g] = conditions;
                if (!_promosCache.TryGetValue(g, out var promos))
                {
                    promos = await _repository.GetPromotionsAsync(g, cts.Token);
                    _promosCache[g] = promos;
                }
                promosParGrossiste[g] = promos;
            }
            // Une réponse périmée n'écrase rien : la sélection a changé entre-temps.
            if (cts.IsCancellationRequested || defaut != (_selectedFournisseurId ?? Guid.Empty)) return;
            // Line properties are bound to the UI, so all writes happen on the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Raised for the whole batch of writes and lowered in finally, so it cannot stay
                // set if AppliquerConditions throws.
                _applicationConditions = true;
                try
                {
                    foreach (var ligne in lignes)
                    {
                        var cible = CibleDe(ligne);
                        // A manually chosen target keeps its reason; an automatic one has it
                        // cleared before being recomputed.
                        if (!ligne.CibleManuelle) ligne.RaisonCible = null;
                        ligne.FournisseurCibleId = cible == Guid.Empty ? null : cible;
                        ligne.NomFournisseurCible = cible == Guid.Empty ? null : NomDe(cible);
                        ConditionsAchat? conditions = null;
                        // A missing wholesaler or product entry leaves conditions null, which
                        // makes AppliquerConditions fall back to the last purchase price.
                        if (cible != Guid.Empty && parGrossiste.TryGetValue(cible, out var conditionsParProduit))
                            conditionsParProduit.TryGetValue(ligne.ProduitId, out conditions);
                        List<PromotionGrossisteSet>? offres = null;
                        if (cible != Guid.Empty && promosParGrossiste.TryGetValue(cible, out var promosParProduit))
                            promosParProduit.TryGetValue(ligne.ProduitId, out offres);
                        AppliquerConditions(ligne, conditions, offres);
                    }
                }
                finally
                {
                    _applicationConditions = false;
                }
                // Totals are recomputed once after all lines, and VersionLignes is bumped to
                // signal that the lines changed.
                RecomputeTotals();
                VersionLignes++;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Bonus fields are only overwritten when BonusRepris is set; otherwise a bonus typed by hand
    /// is kept. Order matters: conditions first, then AppliquerOffres, then the quantity, so the
    /// suggested quantity is recomputed with the bonus the chosen offer left on the line.
    /// </summary>
    internal static void AppliquerConditions(LigneCommandeSet l, ConditionsAchat? c, IReadOnlyList<PromotionGrossisteSet>? offres = null)
    {
        if (c != null)
        {
            l.ConditionsDate = c.Date;
            if (l.BonusRepris)
            {
                l.UgParBoitePayee = c.UgParBoitePayee;
                l.UgOffreGratuites = c.OffreGratuites;
                l.UgOffrePayees = c.OffrePayees;
                l.UgOffreLibelle = c.UgOffreLibelle;
                l.TypeBonus = c.TypeBonus;
                // For a "p + g" offer the free boxes follow the ordered quantity, with a floor of
                // 1 so that a zero quantity still gives the value for one box.
                l.ValeurBonus = c.OffrePayees > 0m
                    ? LigneCommandeSet.GratuitesOffre(Math.Max(l.QteCommandee, 1m), c.OffreGratuites, c.OffrePayees)
                    : c.ValeurBonus;
            }
            l.FacteurRemisePiece = c.FacteurRemisePiece;
            l.UgPerdue = l.BonusRepris ? c.UgPerdue : null;
            l.PrixTarif = c.Tarif;
            l.PrixChezFournisseurChoisi = true;
            l.PrixEstime = false;
        }
        else
        {
            // Pas de conditions chez ce grossiste : on retombe sur le dernier prix d'achat.
            l.ConditionsDate = null;
            // Without conditions the piece factor goes back to a neutral 1 and the price to the
            // last purchase price; PrixEstime is true only when such a price exists.
            l.FacteurRemisePiece = 1m;
            l.UgPerdue = null;
            if (l.BonusRepris)
            {
                l.UgParBoitePayee = 0m;
                l.UgOffreGratuites = 0m;
                l.UgOffrePayees = 0m;
                l.UgOffreLibelle = null;
                l.TypeBonus = TypeBonus.Ristourne;
                l.ValeurBonus = 0m;
            }
            l.PrixTarif = 0m;
            l.PrixAchat = l.PrixDernierAchat;
            l.PrixChezFournisseurChoisi = false;
            l.PrixEstime = l.PrixDernierAchat > 0m;
        }
        // Clears any extra discount left by a previous offer before AppliquerOffres may set a new
        // one.
        if (l.BonusRepris)
            l.RemiseSupplementaire = 0m;
        AppliquerOffres(l, offres);
        // Only an untyped quantity is derived: the quantity to pay so as to receive QteSuggere
        // under the line's bonus, then rounded to the pack.
        if (!l.QteSaisie && l.QteSuggere > 0m)
        {
            decimal ugPourcent = l.TypeBonus == TypeBonus.UG_Pourcent ? l.ValeurBonus : 0m;
            // "p + g" is used only when the paid count is positive, so no ratio is taken over zero
            // paid boxes.
            bool ugQte = l.TypeBonus == TypeBonus.UG_Qte && l.UgOffrePayees > 0m;
            l.QteCommandee = ReapproCalculator.QteAPayerPourRecevoir(l.QteSuggere, ugPourcent,
                                                                     ugQte ? l.UgOffreGratuites : 0m,
                                                                     ugQte ? l.UgOffrePayees : 0m);
            l.QteCommandee = ArrondirAuColis(l, l.QteCommandee);
        }
    }

    /// <summary>
    /// Clears the previous offer result first, then keeps only offers valid today. It ends in one
    /// of three ways: the offer is only noted, the best offer is applied, or the nearest tier not
    /// yet reached is reported.
    /// </summary>
    internal static void AppliquerOffres(LigneCommandeSet l, IReadOnlyList<PromotionGrossisteSet>? offres)
    {
        l.OffreAppliquee = null;
        l.OffrePalierNonAtteint = null;
        l.PalierOffreQte = null;
        l.OffreFin = null;
        var valables = offres?.Where(o => o.EstValable(DateTime.Today)).ToList();
        if (valables == null || valables.Count == 0) return;
        // With a hand-typed bonus, only the first valid offer is mentioned and nothing is applied.
        if (!l.BonusRepris)
        {
            l.OffrePalierNonAtteint = "Offre " + valables[0].Description + " notée — non appliquée : l'UG/remise de la ligne a été tapée à la main (remettez-la à 0 pour reprendre l'offre).";
            return;
        }
        // No net can be computed when neither the line nor any offer has a tariff.
        if (l.PrixTarif <= 0m && !valables.Any(o => o.PrixTarif > 0m))
        {
            l.OffrePalierNonAtteint = "Offre " + valables[0].Description + " notée — tarif de ce grossiste inconnu : net non calculé (notez le tarif de l'offre).";
            return;
        }

        // La meilleure offre au net par boîte, et à défaut le palier le plus proche.
        (PromotionGrossisteSet Offre, decimal Qte, decimal Net)? meilleure = null;
        PromotionGrossisteSet? plusProche = null;
        decimal qteProche = 0m;
        decimal tarif = l.PrixTarif;
        decimal dernierAchat = l.PrixAchat;
        foreach (var offre in valables)
        {
            decimal ugPourcent = offre.TypeBonus == TypeBonus.UG_Pourcent ? offre.ValeurBonus : 0m;
            decimal gratuites = offre.TypeBonus == TypeBonus.UG_Qte ? offre.ValeurBonus : 0m;
            decimal payees = offre.TypeBonus == TypeBonus.UG_Qte ? offre.BoitesPayees : 0m;
            // Each offer is compared at the quantity it would lead to: a typed quantity as is,
            // otherwise the suggested quantity recomputed under that offer's bonus and rounded to
            // the pack.
            decimal qte = l.QteSaisie
                ? l.QteCommandee
                : ArrondirAuColis(l, ReapproCalculator.QteAPayerPourRecevoir(l.QteSuggere, ugPourcent, gratuites, payees));
            // Below the tier, only the offer with the smallest PalierMin is kept, together with
            // its quantity, for the hint message.
            if (qte < offre.PalierMin)
            {
                if (plusProche == null || offre.PalierMin < plusProche.PalierMin)
                {
                    plusProche = offre;
                    qteProche = qte;
                }
                continue;
            }
            decimal valeur = offre.TypeBonus == TypeBonus.UG_Qte
                ? LigneCommandeSet.GratuitesOffre(qte, gratuites, payees)
                : offre.ValeurBonus;
            // An offer's own tariff takes precedence over the line's tariff.
            decimal prix = offre.PrixTarif is decimal prixOffre && prixOffre > 0m ? prixOffre : tarif;
            if (prix <= 0m) continue;
            // Example: NetParBoite 100, extra discount 0.05 and piece factor 1 give 95. The
            // strictly lowest net wins, so on a tie the earlier offer stays.
            decimal net = LigneCommandeSet.NetParBoite(prix, offre.TypeBonus, valeur, qte)
                          * (1m - offre.RemiseSupplementaire) * l.FacteurRemisePiece;
            if (meilleure == null || net < meilleure.Value.Net)
                meilleure = (offre, qte, net);
        }

        if (meilleure is { } m)
        {
            // The best offer is refused when it is not cheaper than the last invoiced price,
            // unless that price was only an estimate.
            if (dernierAchat > 0m && !l.PrixEstime && m.Net >= dernierAchat)
            {
                l.OffrePalierNonAtteint = $"Offre {m.Offre.Description} : moins bonne que la dernière facture ({dernierAchat:N2}) — non appliquée.";
                return;
            }
            var w = m.Offre;
            if (w.PrixTarif is decimal prixTarif && prixTarif > 0m)
            {
                l.PrixTarif = prixTarif;
                l.PrixEstime = false;
            }
            l.UgOffreGratuites = w.TypeBonus == TypeBonus.UG_Qte ? w.ValeurBonus : 0m;
            l.UgOffrePayees = w.TypeBonus == TypeBonus.UG_Qte ? w.BoitesPayees : 0m;
            // For "10 + 2": 2 / 10 = 0.2 free boxes per paid box, with the label "10+2".
            l.UgParBoitePayee = l.UgOffrePayees > 0m ? l.UgOffreGratuites / l.UgOffrePayees : 0m;
            l.UgOffreLibelle = w.TypeBonus == TypeBonus.UG_Qte ? $"{w.BoitesPayees:0.##}+{w.ValeurBonus:0.##}" : null;
            l.TypeBonus = w.TypeBonus;
            // The free-box value is computed for the quantity at which this offer won.
            l.ValeurBonus = w.TypeBonus == TypeBonus.UG_Qte
                ? LigneCommandeSet.GratuitesOffre(m.Qte, w.ValeurBonus, w.BoitesPayees)
                : w.ValeurBonus;
            l.RemiseSupplementaire = w.RemiseSupplementaire;
            l.OffreFin = w.DateFin;
            l.OffreAppliquee = w.Description;
            return;
        }

        // Builds the hint for the nearest tier. Example: tier 20, ordered 12, tariff 100,
        // ristourne 0.1, no extra discount, factor 1 gives 8 missing boxes and an extra cost of 8
        // × 100 × 0.9 = 720 DA.
        if (plusProche != null)
        {
            var culture = CultureInfo.CurrentCulture;
            decimal palier = plusProche.PalierMin;
            decimal valeurPalier = plusProche.TypeBonus == TypeBonus.UG_Qte
                ? LigneCommandeSet.GratuitesOffre(palier, plusProche.ValeurBonus, plusProche.BoitesPayees)
                : plusProche.ValeurBonus;
            decimal netPalier = LigneCommandeSet.Arrondi(
                LigneCommandeSet.NetParBoite(tarif, plusProche.TypeBonus, valeurPalier, palier)
                * (1m - plusProche.RemiseSupplementaire) * l.FacteurRemisePiece);
            decimal manque = palier - qteProche;
            // The ristourne is clamped to 0–1 so the extra cost cannot turn negative.
            decimal surcout = LigneCommandeSet.Arrondi(
                manque * tarif
                * (1m - (plusProche.TypeBonus == TypeBonus.Ristourne ? Math.Clamp(plusProche.ValeurBonus, 0m, 1m) : 0m))
                * (1m - plusProche.RemiseSupplementaire) * l.FacteurRemisePiece);
            l.PalierOffreQte = palier;
            l.OffrePalierNonAtteint =
                $"Offre {plusProche.Description} : vous en commandez {qteProche.ToString("0.##", culture)}. "
                + $"Au palier ({palier.ToString("0.##", culture)}) : net {netPalier.ToString("N2", culture)} au lieu de {l.PrixAchat.ToString("N2", culture)} "
                + $"(+{manque.ToString("0.##", culture)} boîte(s), +{surcout.ToString("N2", culture)} DA).";
        }
    }

    public DelegateCommand AjouterPromoCommand { get; }

    public DelegateCommand<PromotionGrossisteSet> SupprimerPromoCommand { get; }

    /// <summary>
    /// Offers use the same bonus type list as the lines.
    /// </summary>
    public IReadOnlyList<BonusOption> TypesOffre => TypesBonusOptions;

    public TypeBonus NouvelleOffreType
    {
        get => _nouvelleOffreType;
        set
        {
            // NouvelleOffreEnBoites is derived from the type, so it is raised with it.
            if (SetProperty(ref _nouvelleOffreType, value))
                RaisePropertyChanged(nameof(NouvelleOffreEnBoites));
        }
    }

    public bool NouvelleOffreEnBoites => _nouvelleOffreType == TypeBonus.UG_Qte;

    public decimal? NouvelleOffreValeur
    {
        get => _nouvelleOffreValeur;
        set => SetProperty(ref _nouvelleOffreValeur, value);
    }

    public decimal? NouvelleOffrePayees
    {
        get => _nouvelleOffrePayees;
        set => SetProperty(ref _nouvelleOffrePayees, value);
    }

    public decimal? NouvelleOffrePrix
    {
        get => _nouvelleOffrePrix;
        set => SetProperty(ref _nouvelleOffrePrix, value);
    }

    public decimal? NouvelleOffrePalier
    {
        get => _nouvelleOffrePalier;
        set => SetProperty(ref _nouvelleOffrePalier, value);
    }

    public DateTime? NouvelleOffreFin
    {
        get => _nouvelleOffreFin;
        set => SetProperty(ref _nouvelleOffreFin, value);
    }

    public decimal? NouvelleOffreRemiseSupp
    {
        get => _nouvelleOffreRemiseSupp;
        set => SetProperty(ref _nouvelleOffreRemiseSupp, value);
    }

    public bool NouvelleOffreGamme
    {
        get => _nouvelleOffreGamme;
        set => SetProperty(ref _nouvelleOffreGamme, value);
    }

    /// <summary>
    /// Shown only when other lines share the selected line's laboratory; lines of the same product
    /// are not counted.
    /// </summary>
    public string? NouvelleOffreGammeLibelle
    {
        get
        {
            var l = SelectedLigne;
            if (l?.LaboratoireId is not { } lab) return null;
            int autres = Lignes.Count(x => x.LaboratoireId == lab && x.ProduitId != l.ProduitId);
            return autres != 0
                ? $"Aussi pour les {autres} autre(s) produit(s) de {l.Laboratoire} dans la liste"
                : null;
        }
    }

    public string NouvelleOffreCible => SelectedLigne != null
        ? $"Offre de {NomDe(CibleDe(SelectedLigne))} pour {SelectedLigne.NomProduit} :"
        : "Sélectionnez une ligne pour noter une offre.";

    /// <summary>
    /// Clears the list, refreshes both labels and unticks the range option before loading, so that
    /// a null line leaves an empty form.
    /// </summary>
    private async Task ChargerOffresProduitAsync(LigneCommandeSet? ligne)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            OffresProduit.Clear();
            RaisePropertyChanged(nameof(NouvelleOffreCible));
            RaisePropertyChanged(nameof(NouvelleOffreGammeLibelle));
            NouvelleOffreGamme = false;
        });
        if (ligne == null) return;
        try
        {
            var offres = await _repository.GetPromotionsProduitAsync(ligne.ProduitId);
            // Compared by reference: a result for a line that is no longer selected is dropped.
            if (!ReferenceEquals(ligne, SelectedLigne)) return; // une autre ligne a été choisie entre-temps
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var offre in offres)
                    OffresProduit.Add(offre);
                ReconstruireComparatif();
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Validates the input, saves one promotion per targeted product, resets the inputs, then
    /// reapplies conditions and reloads the offer list.
    /// </summary>
    private async Task AjouterPromoAsync()
    {
        var l = SelectedLigne;
        var fid = l != null ? CibleDe(l) : Guid.Empty;
        // Offre HORS-LIGNE : seul le tarif du jour est noté, sans valeur d'offre.
        bool horsLigne = _nouvelleOffrePrix is > 0m && (_nouvelleOffreValeur ?? 0m) <= 0m;
        if (horsLigne)
        {
            _nouvelleOffreValeur = 0m;
            NouvelleOffreType = TypeBonus.Ristourne;
        }
        // Needs a line with a target wholesaler and a positive value; in boxes it also needs a
        // positive paid count. A price-only offer is exempt from both value checks.
        if (l == null || fid == Guid.Empty || _nouvelleOffreValeur == null
            || (_nouvelleOffreValeur <= 0m && !horsLigne)
            || (NouvelleOffreEnBoites && !horsLigne && _nouvelleOffrePayees is not > 0m))
        {
            MessageBox.Show("Indiquez l'offre : la valeur (en %, ou « p + g » en boîtes) et/ou le tarif du jour, et le grossiste de la ligne.",
                            "Offre du grossiste", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // « Toute la gamme de ce produit » : une offre au palier se fait en gros,
        // donc on la RÉPARTIT sur tous les produits du laboratoire présents dans
        // la liste (le produit ligne compris) — une offre par produit, pour le
        // même grossiste : recalcul et historique à l'identique.
        var produits = new List<LigneCommandeSet> { l };
        // The range option is ignored for a price-only offer, since the tariff belongs to one
        // product.
        if (_nouvelleOffreGamme && !horsLigne && l.LaboratoireId is { } lab)
            produits.AddRange(Lignes.Where(x => x.LaboratoireId == lab && x.ProduitId != l.ProduitId));
        // Saved one at a time. A percentage entered as 5 is stored as 0.05 (boxes are stored as
        // typed), the extra discount is capped at 0.99, and a negative tier becomes 0.
        foreach (var cible in produits)
            await _repository.AjouterPromotionAsync(new PromotionGrossisteSet
            {
                FournisseurId = fid, ProduitId = cible.ProduitId,
                TypeBonus = _nouvelleOffreType,
                ValeurBonus = NouvelleOffreEnBoites ? _nouvelleOffreValeur.Value
                                                    : _nouvelleOffreValeur.Value / 100m,
                BoitesPayees = NouvelleOffreEnBoites ? (_nouvelleOffrePayees ?? 0m) : 0m,
                RemiseSupplementaire = Math.Clamp((_nouvelleOffreRemiseSupp ?? 0m) / 100m, 0m, 0.99m),
                PalierMin = Math.Max(0m, _nouvelleOffrePalier ?? 0m),
                DateFin = _nouvelleOffreFin?.Date,
                // Tarif du jour noté avec l'offre, pour le produit de la ligne seulement
                PrixTarif = cible == l && _nouvelleOffrePrix is > 0m ? _nouvelleOffrePrix.Value : null,
            });
        // Nouvelle offre notée : le recalcul retient ses paliers.
        _promosCache.Remove(fid);
        // Setting BonusRepris lets the new offer apply even on lines whose bonus was typed by
        // hand.
        Application.Current.Dispatcher.Invoke(() =>
        {
            NouvelleOffreValeur = null;
            NouvelleOffrePayees = null;
            NouvelleOffrePalier = null;
            NouvelleOffreFin = null;
            NouvelleOffrePrix = null;
            NouvelleOffreRemiseSupp = null;
            NouvelleOffreGamme = false;
            foreach (var cible in produits)
                cible.BonusRepris = true;
        });
        // Reapplied first so that the reloaded offer list and comparison see the updated lines.
        await AppliquerConditionsFournisseurAsync(produits);
        await ChargerOffresProduitAsync(l);
    }
}
