using System.Collections.Concurrent;
using System.Threading.Channels;
using FluentValidation;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    private async Task CommanderChezAsync(ComparatifFournisseurEntry entree)
    {
        var ligne = SelectedLigne;
        // The empty identifier is rejected along with null, so a line never gets a blank target.
        if (ligne is null || entree?.FournisseurId is not Guid cible || cible == Guid.Empty)
        {
            return;
        }

        ligne.FournisseurCibleId = cible;
        // Choosing the screen's own wholesaler is not recorded as a manual target.
        ligne.CibleManuelle = cible != _selectedFournisseurId;
        ligne.RaisonCible = ligne.CibleManuelle ? $"choisi à la main dans le comparatif (net {entree.DernierNetStr} DA la boîte{(entree.EstLeMoinsCher ? ", le moins cher" : "")})" : null;
        ligne.BonusRepris = true; // le choix d'un grossiste dans le comparatif remet le bonus en jeu pour cette fois
        RaisePropertyChanged(nameof(EstReparti));
        // Wholesaler conditions are reapplied before the comparison is rebuilt, so it shows the
        // new prices.
        await AppliquerConditionsFournisseurAsync(new[] { ligne });
        // Toujours sur le thread d'affichage : l'await peut revenir sur un
        // thread de pool, et RaiseValidation touche les commandes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ReconstruireComparatif();
            RaiseValidation();
        });
    }

    private void RaiseValidation()
    {
        ValiderCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(LibelleValider));
        RaisePropertyChanged(nameof(LibelleValiderSeul));
        RaisePropertyChanged(nameof(BadgeValider));
        RaisePropertyChanged(nameof(RaisonValidationImpossible));
        RaiseFranco();
    }

    // Disponibilité posée à la main sur la ligne sélectionnée (appel fournisseur).
    public DelegateCommand MarquerDispoSelectionCommand { get; }
    public DelegateCommand MarquerRuptureSelectionCommand { get; }
    public DelegateCommand MarquerQuotaSelectionCommand { get; }

    private void MarquerSelection(DisponibiliteFournisseur d)
    {
        if (SelectedLigne is not null)
        {
            SelectedLigne.Disponibilite = d;
        }
    }

    public bool DeduireEquivalents
    {
        get => _deduireEquivalents;
        set
        {
            if (!SetProperty(ref _deduireEquivalents, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ResumeOptionsCalcul));
            MemoriserOptions();
            RecalculerSuggestions(Lignes.ToList());
        }
    }

    public bool AnticiperSaison
    {
        get => _anticiperSaison;
        set
        {
            if (!SetProperty(ref _anticiperSaison, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ResumeOptionsCalcul));
            MemoriserOptions();
            // A reload already planned will take the new option into account, so another one is
            // not started.
            if (_suspendreRechargement)
            {
                return; // rechargement programmé en cours
            }

            // Outside call mode the peak affects which products are listed, so a full reload is
            // needed. Otherwise the current lines are only completed.
            if (!IsModeAppel && Lignes.Count > 0)
            {
                LoadSuggestionsAsync(); // le pic pèse dans la sélection
            }
            else
            {
                _ = CompleterSuggestionsAsync(Lignes.ToList());
            }
        }
    }

    private static (bool Equivalents, bool Saison) LireOptionsMemorisees()
    {
        // Without per-station memory both options start switched off.
        if (!MemorisationPoste)
        {
            return (false, false);
        }

        try
        {
            var settings = SettingsService.Load();
            return (settings.CentraleDeduireEquivalents, settings.CentraleAnticiperSaison);
        }
        catch
        {
            return (false, false);
        }
    }

    /// <summary>Mémorise les deux options dans les réglages de l'application, si la mémorisation par poste est active.</summary>
    private void MemoriserOptions()
    {
        if (!MemorisationPoste)
        {
            return;
        }

        try
        {
            var settings = SettingsService.Load();
            settings.CentraleDeduireEquivalents = _deduireEquivalents;
            settings.CentraleAnticiperSaison = _anticiperSaison;
            SettingsService.Save(settings);
        }
        catch
        {
            // mémorisation facultative
        }
    }

    /// <summary>
    /// Plein pic de vente : le pic de l'an dernier est atteint ou passé, il
    /// dépassait nettement la moyenne annuelle et la vente actuelle est déjà
    /// au-dessus de cette moyenne.
    /// </summary>
    internal static bool EstEnPleinPic(decimal velocite, decimal picAnDernier, int picDansJours, decimal moyenneAn)
        => picDansJours <= 0
            && moyenneAn > 0m
            && picAnDernier >= moyenneAn * 1.5m
            && velocite >= moyenneAn * 1.2m;

    private async Task CompleterSuggestionsAsync(IReadOnlyList<LigneCommandeSet> lignes)
    {
        if (lignes == null || lignes.Count == 0)
            return;
        try
        {
            var ids = lignes.Select(l => l.ProduitId).ToList();
            var reglages = await _repository.GetReglagesProduitsAsync();
            // Rebuilt from scratch on each read, so a product whose flag was turned off drops out.
            _nonSubstituables.Clear();
            foreach (var kv in reglages)
                if (kv.Value?.NonSubstituable == true)
                    _nonSubstituables.Add(kv.Key);
            // Equivalents of a narrow-margin molecule are also kept out of substitution, even with
            // no setting of their own.
            foreach (var l in lignes)
                if (CentraleCommandesViewModel.MargeTherapeutiqueEtroite(l.DciLabel) || CentraleCommandesViewModel.MargeTherapeutiqueEtroite(l.CodeDci))
                    if (l.Equivalents != null)
                        foreach (var e in l.Equivalents) _nonSubstituables.Add(e.ProduitId);
            if (_anticiperSaison)
            {
                // Yearly averages are cached per product, and only products not yet read are
                // fetched.
                var sansMoyenne = ids.Where(id => !_moyenneAn.ContainsKey(id)).ToList();
                if (sansMoyenne.Count > 0)
                {
                    var lot = await _repository.GetMoyennesAnnuellesAsync(sansMoyenne);
                    foreach (var id in sansMoyenne) _moyenneAn[id] = lot.TryGetValue(id, out var s) ? s : 0m;
                }
                // Le pic : produit et alternatives, même lot.
                var tous = ids.Concat(lignes.Where(l => l.Equivalents != null).SelectMany(l => l.Equivalents!.Select(e => e.ProduitId))).Distinct().Where(id => !_anDernier.ContainsKey(id)).ToList();
                if (tous.Count > 0)
                {
                    var pics = await _repository.GetPicsAnDernierAsync(tous, lignes[0].CouvertureViseeJours);
                    // A product missing from the result is cached as zero and zero days, so it is
                    // not requested again.
                    foreach (var id in tous) { _anDernier[id] = pics.TryGetValue(id, out var p) ? p.Pic : 0m; _picDans[id] = pics.TryGetValue(id, out var p2) ? p2.DebutJours : 0; }
                }
            }
            var prixVente = await _repository.GetPrixVenteActuelsAsync(ids);
            var margesMin = await _repository.GetMargesMinimumsAsync();
            var labos = await _repository.GetLaboratoiresAsync(ids);
            var nbInstances = await _repository.GetNbInstancesParProduitAsync(ids);
            // Lines are bound to the screen, so they are written on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Same guard as in the recalculation, because these assignments happen in bulk
                // before a single recalculation.
                _applicationConditions = true;
                try
                {
                    foreach (var l in lignes)
                    {
                        reglages.TryGetValue(l.ProduitId, out var r);
                        l.Colis = r?.Colis ?? 0;
                        // The automatic flag is only set when the user has not already marked the
                        // product.
                        l.NonSubstituableAuto = r?.NonSubstituable != true && (CentraleCommandesViewModel.MargeTherapeutiqueEtroite(l.DciLabel) || CentraleCommandesViewModel.MargeTherapeutiqueEtroite(l.CodeDci));
                        l.NonSubstituable = r?.NonSubstituable == true || l.NonSubstituableAuto;
                        l.StockMinimum = r?.StockMinimum ?? 0;
                        l.CouvertureProduitJours = r?.CouvertureJours ?? 0;
                        l.VelociteAnDernier = _anticiperSaison && _anDernier.TryGetValue(l.ProduitId, out var a) ? a : 0m;
                        l.PicDansJours = _picDans.TryGetValue(l.ProduitId, out var pd) ? pd : 0;
                        l.VelociteMoyenneAn = _anticiperSaison && _moyenneAn.TryGetValue(l.ProduitId, out var m) ? m : 0m;
                        l.PrixVente = prixVente.TryGetValue(l.ProduitId, out var p) ? p : 0m;
                        l.MargeMinimum = margesMin.TryGetValue(l.ProduitId, out var x) ? x : 0m;
                        if (labos.TryGetValue(l.ProduitId, out var labo))
                        {
                            l.LaboratoireId = labo.LaboratoireId;
                            l.Laboratoire = labo.Nom;
                        }
                        l.NbInstances = nbInstances.TryGetValue(l.ProduitId, out var ni) ? ni : 0;
                    }
                }
                finally
                {
                    _applicationConditions = false;
                }
                RecalculerSuggestions(lignes);
            });
            // Clears any earlier read error once everything has loaded.
            SignalerErreur("lecture", null);
        }
        catch (Exception ex)
        {
            // Les suggestions restent celles de base (produit + stock).
            // Signalé en direct — pas dans un journal.
            SignalerErreur("lecture", "Réglages produits, saison et marges non lus (" + ex.Message + ") : suggestion de base seulement — F5 pour réessayer.");
        }
    }

    // ----- pic saisonnier ------------------------------------------------

    /// <summary>
    /// Pic proche : le pic dépasse nettement la vente actuelle et arrive dans
    /// le délai de constitution du stock de saison.
    /// </summary>
    internal static bool EstPicProche(decimal velocite, decimal pic, int dansJours)
        => pic > velocite * 1.2m && dansJours <= CommandeRepository.DelaiConstitutionSaisonJours;

    /// <summary>
    /// Saison retenue d'une molécule : si le pic du produit seul ne se détache
    /// pas de sa vente mais que celui du circuit (produit + équivalents) dépasse
    /// nettement la vente cumulée, la vente du produit est portée au prorata du
    /// pic du circuit, au pic le plus proche parmi les équivalents.
    /// </summary>
    internal static (decimal Velocite, int JoursPic, bool ParMolecule) SaisonRetenue(
        decimal velocite, decimal pic, int dans,
        IEnumerable<(decimal Vente, decimal Pic, int Dans)> equivalents)
    {
        // The product's own peak already stands out, or the product does not sell, so the circuit
        // is not consulted.
        if (pic > velocite * 1.2m || velocite <= 0)
        {
            return (pic, dans, false);
        }

        // Pondération proportionnelle à la part du produit dans la vente du circuit.
        var details = equivalents.ToList();
        if (details.Count == 0)
        {
            return (pic, dans, false);
        }

        var totalVelocite = velocite + details.Sum(e => e.Vente);
        // A negative peak of the product is counted as zero in the circuit total.
        var totalPeak = Math.Max(pic, 0m) + details.Sum(e => e.Pic);
        if (totalVelocite <= 0 || totalPeak <= totalVelocite * 1.2m)
        {
            // Le circuit ne marque pas de pic : la saison propre au produit est gardée.
            return (pic, dans, false);
        }

        // Pic le plus proche parmi les équivalents qui en ont un, sinon celui du produit.
        var joursCircuit = details.Where(e => e.Pic > 0).Select(e => e.Dans)
            .DefaultIfEmpty(dans).Min();
        // The product's rate is scaled by the circuit's peak-to-sales ratio. Example: rate 10,
        // circuit sales 40, circuit peak 60 gives 15.
        return (Math.Round(velocite * totalPeak / totalVelocite, 6), joursCircuit, true);
    }

    internal static bool MargeTherapeutiqueEtroite(string? dci)
    {
        if (string.IsNullOrWhiteSpace(dci))
        {
            return false;
        }

        // A code starting with this prefix is classed as narrow-margin without looking at the
        // molecule list.
        if (dci.TrimStart().StartsWith("14B", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Accents are stripped and letters upper-cased before matching, so differently accented
        // spellings of a DCI match the same list entry.
        var n = new string(dci.Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();
        return MoleculesMargeEtroite.Any(n.Contains);
    }

    internal void RecalculerSuggestions(IReadOnlyList<LigneCommandeSet> lignes)
    {
        if (lignes == null || lignes.Count == 0)
            return;
        // Units already taken from each equivalent, keyed by product, across every line in this
        // pass. This stops two lines from counting the same spare boxes.
        var deduction = new Dictionary<Guid, decimal>();
        // Raised while many line properties are written, then lowered in finally even if a line
        // throws. This keeps it from staying set.
        _applicationConditions = true;
        try
        {
        // Lines with the fewest days of cover go first, so they get first claim on the
        // equivalents' spare stock. The shared deduction map then shows later lines only what is
        // left.
        foreach (var l in lignes.OrderBy(x => x.JoursDeCouverture))
        {
            // A line with no target cover of its own falls back to the default from a fresh
            // options object.
            var couverture = l.CouvertureViseeJours > 0 ? l.CouvertureViseeJours : new CentraleOptions().CouvertureViseeJours;
            // A cover set on the product overrides the screen-wide cover.
            var jours = l.CouvertureProduitJours > 0 ? l.CouvertureProduitJours : couverture;
            l.CouvertureRetenueJours = jours;
            l.SignalerPalier = _signalerPaliers;
            l.SignalerRupturesAilleurs = !_unSeulGrossiste;
            l.UnSeulGrossiste = _unSeulGrossiste;
            l.ArrondiJuste = _arrondiJuste;
            decimal vente;
            int picDans;
            bool parMolecule;
            var picPropreDans = _picDans.TryGetValue(l.ProduitId, out var pp) ? pp : 0;
            // Saison d'une molécule : la sienne ; si le circuit de ses
            // équivalents en marque une plus forte, elle sert.
            if (_anticiperSaison && _deduireEquivalents && !l.NonSubstituable && l.Equivalents != null)
            {
                var saison = SaisonRetenue(l.Velocite, l.VelociteAnDernier, picPropreDans,
                    l.Equivalents.Where(e => e.ProduitId != l.ProduitId)
                        .Select(e => (e.Rotation,
                            _anDernier.TryGetValue(e.ProduitId, out var v) ? v : 0m,
                            _picDans.TryGetValue(e.ProduitId, out var d) ? d : 0)));
                vente = saison.Velocite;
                picDans = saison.JoursPic;
                parMolecule = saison.ParMolecule;
            }
            else
            {
                vente = l.VelociteAnDernier;
                picDans = picPropreDans;
                parMolecule = false;
            }
            l.SaisonParMolecule = parMolecule;
            l.VelocitePicRetenue = vente;
            l.PicDansJours = picDans;
            // A peak only counts above 1.2 times the current rate. At or below that it is treated
            // as no peak.
            var pic = _anticiperSaison && vente > l.Velocite * 1.2m;
            // Full peak is only checked when no peak is still ahead, so a line is never flagged
            // both ways.
            var plein = _anticiperSaison && !pic && EstEnPleinPic(l.Velocite, vente, picDans, l.VelociteMoyenneAn);
            l.EnPleinPic = plein;
            var picProche = (pic && picDans <= CommandeRepository.DelaiConstitutionSaisonJours) || plein; // au plein pic, le produit est aussi en saison
            l.PicLointain = pic && !picProche;
            l.EnSaison = picProche;
            // In season, the line never orders below its current rate, even if the retained peak
            // is lower.
            var velocite = picProche ? Math.Max(vente, l.Velocite) : l.Velocite;
            // Réglage utilisateur : stock à avoir en arrivant dans la saison.
            if (picProche && _joursStockSaison > jours)
            {
                jours = _joursStockSaison;
                l.CouvertureRetenueJours = jours;
            }
            // Constitution du pic étalée sur sa durée : les jours avant le pic
            // sont vendus au rythme actuel, ceux de la couverture au rythme
            // du pic.
            if (picProche && picDans > 0)
            {
                var joursAvant = picDans;
                // Spreads the seasonal build-up over the wait. Days before the peak sell at the
                // current rate, and covered days sell at the peak rate. Example: rate 10, peak 30,
                // peak in 20 days, cover 30: (10×20 + 30×30) / 50 = 22 per day over 50 days.
                velocite = Math.Round((l.Velocite * joursAvant + vente * jours) / (joursAvant + jours), 6);
                // The cover now spans the wait plus the cover days, so the stock lasts into the
                // peak.
                jours = joursAvant + jours;
                l.CouvertureRetenueJours = jours;
            }
            l.VelociteRetenue = velocite;
            var qte = ReapproCalculator.SuggestionDirecte(velocite, jours, l.QteStock, l.QteEnCommande, l.QteInstances, _arrondiJuste);
            l.QteParLaVente = qte;
            if (l.StockMinimum > 0)
            {
                // The minimum stock acts as a floor on top of the sales-based quantity, with
                // instances added on. Example: minimum 10, instances 2, stock 5, on order 3 gives
                // 4.
                qte = Math.Max(qte, Math.Ceiling(l.StockMinimum + l.QteInstances - l.QteStock - l.QteEnCommande));
            }
            l.QteSuggereBrute = qte;
            decimal couvert = 0;
            // Instances are reserved for this product, so only the part above them can be covered
            // by equivalents.
            var reste = Math.Max(0, qte - l.QteInstances);
            if (_deduireEquivalents && !l.NonSubstituable && reste > 0 && l.Equivalents != null)
                foreach (var eq in l.Equivalents.Where(e => e.ProduitId != l.ProduitId && !_nonSubstituables.Contains(e.ProduitId)))
                {
                    if (couvert >= reste) break;
                    // Plutôt que de compter le stock d'aujourd'hui de
                    // l'alternative, on calcule le stock qu'elle aura à la fin
                    // de la couverture à son propre rythme de vente : seul ce
                    // qui reste est disponible pour le produit visé.
                    var picAlt = _anticiperSaison && _anDernier.TryGetValue(eq.ProduitId, out var a) ? a : 0m;
                    decimal ventesAlt;
                    // When the target line's season comes from the molecule, the equivalent's rate
                    // is raised by the same ratio. Otherwise it uses its own peak if that peak is
                    // close, or its plain rotation.
                    ventesAlt =
                        l.EnSaison && l.SaisonParMolecule && l.Velocite > 0
                            ? eq.Rotation * l.VelocitePicRetenue / l.Velocite
                            : (EstPicProche(eq.Rotation, picAlt, _picDans.TryGetValue(eq.ProduitId, out var d) ? d : int.MaxValue)
                                ? picAlt
                                : eq.Rotation);
                    // An equivalent only gives what it will still hold after its own sales over
                    // the same cover, minus what earlier lines already took. Example: stock 50, 2
                    // per day over 20 days leaves 10.
                    var dispo = Math.Max(0, eq.QteStock - Math.Ceiling(ventesAlt * jours))
                                   - (deduction.TryGetValue(eq.ProduitId, out var deja) ? deja : 0);
                    if (dispo <= 0) continue;
                    var prise = Math.Min(dispo, reste - couvert);
                    couvert += prise;
                    deduction[eq.ProduitId] = (deduction.TryGetValue(eq.ProduitId, out var prev) ? prev : 0) + prise;
                }

            // Rounded down, so a fraction of a box taken from equivalents never shrinks the order
            // by a whole box.
            l.QteCouverteEquivalents = Math.Floor(couvert);
            l.QteSuggere = Math.Max(0, qte - l.QteCouverteEquivalents);
            // Une quantité saisie à la main n'est pas recalculée.
            if (!l.QteSaisie)
            {
                // Objectif : recevoir la quantité suggérée, unités gratuites comprises.
                var palierExiste = l.TypeBonus == TypeBonus.UG_Pourcent;
                var offreExiste = l.TypeBonus == TypeBonus.UG_Qte && l.UgOffrePayees > 0;
                // Free units are taken out first, so the amount paid plus the free units reaches
                // the suggestion. Box rounding is applied last.
                l.QteCommandee = ArrondirAuColis(l, ReapproCalculator.QteAPayerPourRecevoir(
                    l.QteSuggere,
                    palierExiste ? l.ValeurBonus : 0m,
                    offreExiste ? l.UgOffreGratuites : 0m,
                    offreExiste ? l.UgOffrePayees : 0m));
            }

            l.RaiseExplication();
        }
        }
        finally
        {
            _applicationConditions = false;
        }

        RecomputeTotals();
        VersionLignes++;
    }

    // Colis = minimum de COMMANDE en colis entiers : pas de demi-colis, et
    // toujours au moins un colis du produit. Arrondi vers le haut seulement,
    // pour ne jamais dégrader l'affaire déjà calculée.
    internal static decimal ArrondirAuColis(LigneCommandeSet l, decimal q)
        => l.Colis > 1 && q > 0 ? Math.Ceiling(q / l.Colis) * l.Colis : q;

    // Réglages posés sur une ligne, enregistrés aussitôt.
    private async Task EnregistrerReglagesAsync(LigneCommandeSet l)
    {
        try
        {
            await _repository.SetReglagesProduitAsync(l.ProduitId, (int)l.Colis, l.NonSubstituable, (int)l.StockMinimum, l.CouvertureProduitJours);
            // The key is per product, so a success only clears this line's notice.
            SignalerErreur("reglages:" + l.ProduitId, null); // l'enregistrement est revenu : l'avis de cette ligne retombe
        }
        catch (Exception ex)
        {
            // Valable pour cette session : le prochain chargement relit la base.
            SignalerErreur("reglages:" + l.ProduitId, "⚠ Réglages de " + l.NomProduit + " NON enregistrés — ils valent pour cette session seulement. " + ex.Message);
        }
    }

    public bool BesoinsSeulement
    {
        get => _besoinsSeulement;
        set
        {
            if (SetProperty(ref _besoinsSeulement, value))
            {
                LoadSuggestionsAsync(); // besoins réels = recommandation recalculée
            }
        }
    }

    public FiltreTypeProduit TypeProduit
    {
        get => _typeProduit;
        set
        {
            if (SetProperty(ref _typeProduit, value))
            {
                LoadSuggestionsAsync();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public int TotalLignes
    {
        get => _totalLignes;
        private set => SetProperty(ref _totalLignes, value);
    }

    public decimal TotalQte
    {
        get => _totalQte;
        private set => SetProperty(ref _totalQte, value);
    }

    public decimal TotalMontant
    {
        get => _totalMontant;
        private set
        {
            if (!SetProperty(ref _totalMontant, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(SoldeProjete));
            RaisePropertyChanged(nameof(SoldeProjeteTexte));
            RaisePropertyChanged(nameof(AppelFrancoInfo));
            RaisePropertyChanged(nameof(AppelFrancoAtteint));
        }
    }

    public string ComparatifTitre => SelectedLigne is { QteCommandee: > 0 } sel
        ? $"Comparatif des grossistes — net par boîte pour {sel.QteCommandee:0.##} boîte(s) payée(s), aux conditions de leur dernière facture"
        : "Comparatif des grossistes — net par boîte aux conditions de leur dernière facture";

    /// <summary>
    /// A single wholesaler gives nothing to compare against.
    /// </summary>
    public bool HasComparatif => ComparatifFournisseurs.Count > 1;

    internal void ReconstruireComparatif()
    {
        ComparatifFournisseurs.Clear();
        // With no ordered quantity the comparison uses no quantity.
        var quantite = SelectedLigne is { QteCommandee: > 0 } sel ? (decimal?)sel.QteCommandee : null;
        RaisePropertyChanged(nameof(ComparatifTitre));
        foreach (var entry in ComparatifFournisseurEntry.Construire(HistoriqueFournisseur, _selectedFournisseurId, quantite, OffresProduit, SelectedLigne?.FournisseursEnRupture?.ToList(), NomDe))
        {
            ComparatifFournisseurs.Add(entry);
        }
        RaisePropertyChanged(nameof(HasComparatif));
    }

    public LigneCommandeSet? SelectedLigne
    {
        get => _selectedLigne;
        set
        {
            if (!SetProperty(ref _selectedLigne, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(HasSelection));
            RaiseDetails();
            // Set before the async loads start, so the name never shows alongside another
            // product's history.
            HistoriqueProduitNom = value?.NomProduit; // jamais d'un produit affiché pour un autre
            LoadHistoriqueFournisseur(value);
            LoadRotationSaisonniere(value);
            _ = ChargerOffresProduitAsync(value);
            _ = ChargerInstancesSelectionAsync(value);
        }
    }

    public DelegateCommand<LigneCommandeSet?> OuvrirInstancesLigneCommand { get; }
}
