/*
 * Drives the detail panel of the selected order line. It records a wholesaler's availability
 * announcement for that line and loads the line's instances, purchase history and seasonal
 * rotation. It also tops up a wholesaler's order to its franco and builds the payment-schedule
 * text. Loaders fetch from _repository and apply their results through the dispatcher. History,
 * seasonal and hydration loads each cancel the previous call's token source, so a slow earlier
 * response cannot overwrite a newer one. Most state changes end with RecomputeTotals and an
 * increment of VersionLignes, which refreshes views bound to the lines.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>Annonce d'un grossiste pour la ligne sélectionnée : 'disponible' | 'rupture' | 'quota'.</summary>
    public DelegateCommand<string> AnnoncerSelectionCommand { get; }

    /// <summary>
    /// Maps the command parameter to an availability: "rupture" and "quota" pick their own values,
    /// and any other string, null included, means DISPONIBLE. The method does nothing without a
    /// selected line, or when CibleDe gives Guid.Empty.
    /// </summary>
    private async Task AnnoncerSelectionAsync(string quoi)
    {
        var l = SelectedLigne;
        var fid = l is null ? Guid.Empty : CibleDe(l);
        if (l is null || fid == Guid.Empty) return;
        DisponibiliteFournisseur dispo;
        switch (quoi)
        {
            case "rupture":
                dispo = DisponibiliteFournisseur.NON_DISPONIBLE;
                break;
            case "quota":
                dispo = DisponibiliteFournisseur.DISPONIBLE_QUOTA;
                break;
            default:
                dispo = DisponibiliteFournisseur.DISPONIBLE;
                break;
        }
        try
        {
            // Only a quota announcement sends a quantity, the line's ordered quantity. Every other
            // kind sends 0.
            await _repository.AnnoncerAsync(fid, l.ProduitId, dispo, dispo == DisponibiliteFournisseur.DISPONIBLE_QUOTA ? l.QteCommandee : 0);
            LoadBesoinsAsync();
        }
        catch (Exception ex)
        {
            // The error is keyed by "annonce:" plus the product id, and the same key is cleared on
            // success. On failure the method returns before the local memo and the line's text are
            // touched.
            SignalerErreur("annonce:" + l.ProduitId, $"⚠ Annonce « {l.NomProduit} » chez {NomDe(fid)} NON enregistrée ({ex.Message}).");
            return;
        }
        SignalerErreur("annonce:" + l.ProduitId, null);
        Application.Current.Dispatcher.Invoke(() =>
        {
            var nom = NomDe(fid);
            MemoriserAnnonce(l, fid, dispo, dispo == DisponibiliteFournisseur.DISPONIBLE_QUOTA ? l.QteCommandee : 0, DateTime.Now);
            // Available clears the text. Out of stock gives a dated notice. Quota adds the granted
            // quantity, so QteCommandee 12 shows "(12 accordée(s))".
            l.RupturesRecentes = dispo == DisponibiliteFournisseur.DISPONIBLE
                ? null
                : dispo == DisponibiliteFournisseur.NON_DISPONIBLE
                    ? $"Rupture annoncée chez {nom} le {DateTime.Now:dd/MM}"
                    : $"Quota chez {nom} le {DateTime.Now:dd/MM} ({l.QteCommandee:0.##} accordée(s))";
            l.RaiseExplication();
            RecomputeTotals();
            VersionLignes++;
        });
    }

    /// <summary>
    /// Does nothing when the line has neither an instance quantity nor an instance count. Exactly
    /// one instance is opened directly. Otherwise the fetched list is attached and shown only if it
    /// holds more than one entry, so zero results leave it closed. Load errors are ignored.
    /// </summary>
    private async Task OuvrirInstancesLigneAsync(LigneCommandeSet l)
    {
        if (l is null || (l.QteInstances <= 0 && l.NbInstances <= 0)) return;
        try
        {
            var inst = await _repository.GetInstancesProduitAsync(l.ProduitId);
            Application.Current.Dispatcher.Invoke(() =>
            {
                l.NbInstances = inst.Count;
                if (inst.Count == 1) OuvrirInstanceId(inst[0].InstanceId);
                else { l.InstancesListe = inst; l.InstancesOuvertes = inst.Count > 1; }
            });
        }
        catch { }
    }

    public bool VoletAgrandi
    {
        get => _voletAgrandi;
        set { if (SetProperty(ref _voletAgrandi, value)) RaisePropertyChanged(nameof(VoletHauteurMax)); }
    }
    /// <summary>
    /// Derived from _voletAgrandi, which is why the VoletAgrandi setter raises a change for it.
    /// </summary>
    public double VoletHauteurMax => _voletAgrandi ? 440 : 200;
    public DelegateCommand AgrandirVoletCommand { get; }

    /// <summary>Signale les paliers sur chaque ligne ; réglage mémorisé sur ce poste.</summary>
    public bool SignalerPaliers
    {
        get => _signalerPaliers;
        set
        {
            // Stops when the value is unchanged. Otherwise it pushes the flag to every line and
            // refreshes explanations and totals. The flag is saved to the machine settings only
            // under MemorisationPoste, and save errors are ignored.
            if (!SetProperty(ref _signalerPaliers, value)) return;
            RaisePropertyChanged(nameof(ResumeOptionsCalcul));
            foreach (var l in Lignes) { l.SignalerPalier = value; l.RaiseExplication(); }
            RecomputeTotals();
            VersionLignes++;
            if (!MemorisationPoste) return;
            try
            {
                var settings = SettingsService.Load();
                settings.CentraleSignalerPaliers = value;
                SettingsService.Save(settings);
            }
            catch { }
        }
    }

    private static bool LireSignalerPaliers()
    {
        // Falls back to true when settings are not kept per machine or when loading them throws.
        if (!MemorisationPoste) return true;
        try { return SettingsService.Load().CentraleSignalerPaliers; } catch { return true; }
    }

    public string? APayerInfo
    {
        get => _aPayerInfo;
        private set => SetProperty(ref _aPayerInfo, value);
    }

    public bool APayerEchu
    {
        get => _aPayerEchu;
        private set => SetProperty(ref _aPayerEchu, value);
    }

    public string? APayerDetail
    {
        get => _aPayerDetail;
        private set => SetProperty(ref _aPayerDetail, value);
    }

    /// <summary>
    /// Collects this screen's bons with a positive amount, each with its wholesaler's payment delay
    /// (0 without a Compte). When no schedule is loaded yet, it uses empty 7/15/30-day tiers so
    /// dated bons can still be placed. APayerEchu reflects only a loaded schedule with an overdue
    /// amount above zero.
    /// </summary>
    private void MajEcheancier()
    {
        var bons = FrancosBons
            .Where(b => b.Montant > 0)
            .Select(b => (b.Montant, b.Compte?.DelaiReglementJours ?? 0))
            .ToList();
        var echeancier = _echeancier ?? new List<(int, decimal, decimal, int)>
        {
            (7, 0m, 0m, 0),
            (15, 0m, 0m, 0),
            (30, 0m, 0m, 0),
        };
        var (info, detail) = TexteEcheancier(echeancier, bons);
        APayerInfo = info;
        APayerDetail = detail;
        APayerEchu = _echeancier?.Any(e => e.Item3 > 0) ?? false;
    }

    /// <summary>Texte court et détail de l'échéancier cumulé, bons de l'écran compris à leur délai de règlement.</summary>
    internal static (string? Info, string? Detail) TexteEcheancier(
        IReadOnlyList<(int Jours, decimal Montant, decimal Echu, int NbGrossistes)>? ech,
        IReadOnlyCollection<(decimal Montant, int Delai)>? bons = null)
    {
        // Entries with negative Jours are undated debt and are summed apart. Entries with Jours
        // equal to 0 are dropped by both filters. Bons with a delay of 0 or less count as "non
        // daté".
        bons ??= Array.Empty<(decimal, int)>();
        var sansEcheance = ech?.Where(e => e.Jours < 0).Sum(e => e.Montant) ?? 0m;
        ech = ech?.Where(e => e.Jours > 0).ToList();
        var dates = bons.Where(b => b.Delai > 0).ToList();
        var nonDates = bons.Where(b => b.Delai <= 0).Sum(b => b.Montant);
        if (ech is not null && dates.Count > 0)
        {
            // Adds each dated bon to every tier whose horizon it reaches, keeping the tiers
            // cumulative. With tiers 7/15/30 and a 10-day bon of 500, the 7-day tier is unchanged
            // and the 15 and 30 tiers each gain 500.
            ech = ech
                .Select(e => (e.Jours, e.Montant + dates.Where(b => b.Delai <= e.Jours).Sum(b => b.Montant), e.Echu, e.NbGrossistes))
                .ToList();
        }
        // Returns (null, null) when no tier, undated debt or undated bon has a positive amount.
        if ((ech is null || ech.Count == 0 || ech.All(e => e.Montant <= 0))
            && sansEcheance <= 0 && nonDates <= 0)
            return (null, null);

        var paliers = ech ?? new List<(int Jours, decimal Montant, decimal Echu, int NbGrossistes)>();
        var culture = CultureInfo.CurrentCulture;
        // Takes the largest overdue value among the tiers, not their sum, and 0 when there are no
        // tiers.
        var echu = paliers.Select(e => e.Echu).DefaultIfEmpty(0m).Max();
        var bonsDansEcheancier = dates.Any(b => paliers.Any(e => b.Delai <= e.Jours));

        var info = "À payer : " + string.Join(" · ", paliers.Select(e => $"{e.Jours} j {e.Montant.ToString("N0", culture)}")) + " DA"
            + (echu > 0 ? " · échu " + echu.ToString("N0", culture) : "")
            + (sansEcheance + nonDates > 0 ? " · non daté " + (sansEcheance + nonDates).ToString("N0", culture) : "");

        var detail = new List<string>
        {
            "Tous grossistes, cumulé" + (bonsDansEcheancier ? " — les bons de l'écran compris, à leur date « à payer ≈ »." : "."),
        };
        decimal montantPrecedent = 0;
        int joursPrecedents = 0;
        foreach (var e in paliers)
        {
            // The gap from the previous tier is the amount due between the two horizons. For
            // example, 1 000 at 7 j followed by 2 500 at 15 j adds "dont 1 500,00 entre 7 et 15
            // j". The gap is skipped for the first tier and whenever the previous amount is 0.
            detail.Add($"D'ici {e.Jours} j : {e.Montant.ToString("N2", culture)} DA ({e.NbGrossistes} grossiste(s))"
                + (montantPrecedent > 0
                    ? $", dont {(e.Montant - montantPrecedent).ToString("N2", culture)} entre {joursPrecedents} et {e.Jours} j"
                    : ""));
            montantPrecedent = e.Montant;
            joursPrecedents = e.Jours;
        }
        if (echu > 0)
            detail.Add("Déjà échu : " + echu.ToString("N2", culture) + " DA.");
        foreach (var b in dates)
        {
            // The horizon is the longest tier, or 0 without tiers. A bon whose delay exceeds it
            // was added to no tier, so it is reported as lying beyond the schedule.
            var horizon = paliers.Count > 0 ? paliers.Max(e => e.Jours) : 0;
            detail.Add(b.Delai > horizon
                ? $"Un bon de l'écran AU-DELÀ de l'échéancier : {b.Montant.ToString("N2", culture)} DA à payer ≈ le {DateTime.Today.AddDays(b.Delai):dd/MM} (délai de {b.Delai} j)."
                : $"Dont un bon de l'écran : {b.Montant.ToString("N2", culture)} DA à payer ≈ le {DateTime.Today.AddDays(b.Delai):dd/MM} (délai de {b.Delai} j de la fiche du grossiste).");
        }
        if (nonDates > 0)
            detail.Add("Bons de l'écran SANS délai de règlement sur la fiche du grossiste : " + nonDates.ToString("N2", culture) + " DA — date de paiement inconnue (à renseigner sur la fiche).");
        if (sansEcheance > 0)
            detail.Add("Dette SANS échéance (factures sans date d'échéance, solde initial) : " + sansEcheance.ToString("N2", culture) + " DA — elle n'entre dans aucun horizon.");
        // Adds this hint only when no bons were passed at all.
        if (bons.Count == 0)
            detail.Add("Les bons de l'écran s'y ajouteront à la date « à payer ≈ » de leur carte (délai de règlement de la fiche du grossiste).");
        return (info, string.Join("\n", detail));
    }

    /// <summary>
    /// Complète le bon d'un grossiste jusqu'à son franco, colis par colis, sur le produit le moins couvert,
    /// sans dépasser le budget restant de la journée.
    /// </summary>
    internal void CompleterAuFranco(Guid fid)
    {
        // Days of cover are stock, plus quantity on order, plus ordered quantity, plus expected
        // free units, divided by the velocity. The retained velocity is used when it is positive.
        // Example: 10 + 0 + 5 + 5 units at 2 per day gives 10 days.
        decimal Couverture(LigneCommandeSet s)
        {
            var velocite = s.VelociteRetenue > 0 ? s.VelociteRetenue : s.Velocite;
            return (s.QteStock + s.QteEnCommande + s.QteCommandee + s.UgAttendues) / velocite;
        }

        // Does nothing when the wholesaler has no franco or a franco of 0 or less.
        if (!_francos.TryGetValue(fid, out var franco) || franco <= 0) return;
        var candidates = Lignes.Where(l => EstLigneFranco(l, fid)).ToList();
        var culture = CultureInfo.CurrentCulture;
        if (candidates.Count == 0)
        {
            MessageBox.Show("Aucune ligne de ce bon ne se vend régulièrement : rien à compléter sans risque.", "Franco", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var montantAvant = MontantBon(fid);
        var ajouts = new Dictionary<LigneCommandeSet, decimal>();
        // Without a day budget the remaining budget is unlimited.
        var budgetRestant = _budgetJour.HasValue ? _budgetJour.Value - TotalJournee : decimal.MaxValue;
        var arreteAuBudget = false;
        // Runs at most 1000 rounds. Each round adds one pack (at least 1 unit) to the
        // least-covered candidate. Cover is recomputed every round, so additions spread across
        // products. The budget test runs before adding, so the last pack can push the added amount
        // past the remaining budget.
        for (int i = 0; i < 1000 && MontantBon(fid) < franco; i++)
        {
            if (MontantBon(fid) - montantAvant >= budgetRestant)
            {
                arreteAuBudget = true;
                break;
            }
            var cible = candidates.OrderBy(Couverture).First();
            var colis = cible.Colis > 1 ? cible.Colis : 1;
            cible.QteCommandee += colis;
            ajouts[cible] = (ajouts.TryGetValue(cible, out var deja) ? deja : 0) + colis;
        }
        var montantApres = MontantBon(fid);
        // Measured after the additions across all candidates, so it reports the longest cover left
        // after the top-up.
        var couvertureMax = candidates.Max(Couverture);
        RepartitionInfo = $"Franco de {NomDe(fid)} : +{ajouts.Values.Sum().ToString("0", culture)} boîte(s) sur {ajouts.Count} produit(s) à forte rotation "
            + $"(+{(montantApres - montantAvant).ToString("N2", culture)} DA) — couverture la plus longue ainsi créée : {couvertureMax.ToString("0.#", culture)} j."
            + (arreteAuBudget ? " Arrêté au budget du jour : le franco n'est pas atteint." : "");
        RecomputeTotals();
        VersionLignes++;
    }

    public bool HasInstancesSelection => InstancesSelection.Count > 0;

    /// <summary>
    /// Clears the list first so the previous selection's instances never stay visible.
    /// </summary>
    private async Task ChargerInstancesSelectionAsync(LigneCommandeSet? ligne)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            InstancesSelection.Clear();
            RaisePropertyChanged(nameof(HasInstancesSelection));
        });
        if (ligne is null || (ligne.QteInstances <= 0 && ligne.NbInstances <= 0)) return;
        try
        {
            var inst = await _repository.GetInstancesProduitAsync(ligne.ProduitId);
            // Discards the result when the selection changed while the fetch was running.
            if (!ReferenceEquals(ligne, SelectedLigne)) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var i in inst) InstancesSelection.Add(i);
                RaisePropertyChanged(nameof(HasInstancesSelection));
            });
        }
        catch { }
    }

    public bool HasSelection => _selectedLigne is not null;

    /// <summary>Le détail de la ligne est-il déplié ?</summary>
    public bool DetailsOuverts
    {
        get => _detailsOuverts;
        set { if (SetProperty(ref _detailsOuverts, value)) RaiseDetails(); }
    }
    /// <summary>
    /// Both flags are false without a selection. With a selection, exactly one of them is true.
    /// </summary>
    public bool DetailsVisibles => HasSelection && _detailsOuverts;
    public bool DetailsReplies => HasSelection && !_detailsOuverts;
    private void RaiseDetails()
    {
        RaisePropertyChanged(nameof(DetailsVisibles));
        RaisePropertyChanged(nameof(DetailsReplies));
    }

    /// <summary>
    /// True as soon as one season entry has data.
    /// </summary>
    public bool HasRotationSaisonniere => RotationSaisonniere.Any(r => r.HasData);

    public bool HasHistorique => HistoriqueFournisseur.Count > 0;

    public string? HistoriqueProduitNom
    {
        get => _historiqueProduitNom;
        private set => SetProperty(ref _historiqueProduitNom, value);
    }

    /// <summary>
    /// Cancels and disposes the previous token source before starting, so only the latest selection
    /// fills HistoriqueFournisseur. Clearing the selection empties the history and rebuilds the
    /// comparison. Load errors never reach the user.
    /// </summary>
    private async void LoadHistoriqueFournisseur(LigneCommandeSet? ligne)
    {
        _historiqueCts?.Cancel();
        _historiqueCts?.Dispose();
        _historiqueCts = null;

        if (ligne is null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                HistoriqueFournisseur.Clear();
                ReconstruireComparatif();
            });
            return;
        }

        var cts = new CancellationTokenSource();
        _historiqueCts = cts;
        try
        {
            var histo = await _repository.GetAchatHistoriqueAsync(ligne.ProduitId, 50, cts.Token);
            // Also covers a repository call that returns normally after a cancel.
            if (cts.IsCancellationRequested) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                HistoriqueFournisseur.Clear();
                foreach (var h in histo) HistoriqueFournisseur.Add(h);
                ReconstruireComparatif();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* jamais bloquant */ }
    }

    /// <summary>
    /// Follows the same cancel-then-load pattern as the history load, here for the seasonal
    /// rotation list.
    /// </summary>
    private async void LoadRotationSaisonniere(LigneCommandeSet? ligne)
    {
        _saisonCts?.Cancel();
        _saisonCts?.Dispose();
        _saisonCts = null;

        if (ligne is null)
        {
            Application.Current.Dispatcher.Invoke(() => RotationSaisonniere.Clear());
            return;
        }

        var cts = new CancellationTokenSource();
        _saisonCts = cts;
        try
        {
            var saisons = await _repository.GetRotationSaisonniereAsync(ligne.ProduitId, cts.Token);
            if (cts.IsCancellationRequested) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                RotationSaisonniere.Clear();
                foreach (var s in saisons) RotationSaisonniere.Add(s);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* jamais bloquant */ }
    }

    /// <summary>
    /// Rebuilds the whole line list, keeping the needs-only filter.
    /// </summary>
    private Task LoadSuggestionsAsync() => PopulateLignesAsync(BesoinsSeulement);

    /// <summary>
    /// Fetches equivalents and bonuses for the given lines. Suggestions are recalculated only when
    /// equivalents are deduced, and seasonal completion runs only when both options are on. Large
    /// consumers are always loaded with the same token. A newer call cancels this one, and errors
    /// are ignored.
    /// </summary>
    private async Task HydraterLignesAsync(IReadOnlyList<LigneCommandeSet> lignes)
    {
        if (lignes is null || lignes.Count == 0) return;

        _hydratationCts?.Cancel();
        _hydratationCts?.Dispose();
        var cts = new CancellationTokenSource();
        _hydratationCts = cts;
        try
        {
            await _repository.HydraterEquivalentsEtBonusAsync(lignes, cts.Token);
            if (cts.IsCancellationRequested) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_deduireEquivalents) RecalculerSuggestions(lignes);
                VersionLignes++;
            });
            if (_anticiperSaison && _deduireEquivalents)
                await CompleterSuggestionsAsync(lignes);
            await ChargerGrandsConsommateursAsync(lignes, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* jamais bloquant */ }
    }

}
