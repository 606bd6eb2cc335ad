/*
 * Loads the order centre's data through the repository and applies each result on the UI
 * dispatcher: the payment schedule, the amount already ordered today, and the suggested order
 * lines. PopulateLignesAsync keeps the lines the user has edited, resets the per-day caches and
 * the error state, and optionally fetches seasonal needs to limit which products are suggested. It
 * then rebuilds the suggestions, subscribes to changes on each line, swaps the lines in, and
 * re-applies the kept edits. Finally it starts supplier conditions, completion and hydration as
 * three background tasks that it does not await.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Mouse = System.Windows.Input.Mouse;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    private async Task ChargerAPayerAsync()
    {
        try
        {
            var echeancier = await _repository.GetEcheancierAsync(new[] { 7, 15, 30, 90, -1 });
            // The fields change on the dispatcher thread. When Application.Current is null, the
            // update is skipped without notice.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                _echeancier = echeancier;
                MajEcheancier();
            });
        }
        catch (Exception ex)
        {
            // On failure the error message replaces the summary, and the detail is cleared so no
            // stale schedule stays on screen.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                APayerInfo = $"Échéancier non lu ({ex.Message})";
                APayerDetail = null;
            });
        }
    }

    private async Task ChargerDejaCommandeAsync()
    {
        try
        {
            decimal montant = await _repository.GetMontantBonsDuJourAsync();
            Application.Current?.Dispatcher.Invoke(() => DejaCommandeAujourdhui = montant);
        }
        catch
        {
        }
    }

    private async Task PopulateLignesAsync(bool besoinsSeulement)
    {
        // Lignes retouchées par l'utilisateur, reportées après rechargement.
        var prepare = Lignes
            .Where(l => l.QteSaisie
                        || l.CibleManuelle
                        || !l.BonusRepris
                        || l.RemiseSupplementaire > 0m
                        || l.Disponibilite != default)
            .ToList();

        SelectedLigne = null;
        // The seasonal caches hold values for one day only. On the first load after midnight they
        // are emptied and restamped with today's date.
        if (_dateCaches != DateTime.Today)
        {
            _anDernier.Clear();
            _picDans.Clear();
            _moyenneAn.Clear();
            _dateCaches = DateTime.Today;
        }
        _erreursAnnonce.Clear();
        RaisePropertyChanged(nameof(ErreurAnnonce));
        DerniereValidation = null;
        DetachLines();
        Application.Current.Dispatcher.Invoke(() => Lignes.Clear());
        RecomputeTotals();
        IsLoading = true;

        try
        {
            _conditionsCache.Clear();
            _anDernier.Clear();
            _picDans.Clear();

            Dictionary<Guid, decimal>? besoinsSaison = null;
            if (_anticiperSaison && besoinsSeulement)
            {
                try
                {
                    int horizon = _horizonChoisi is int choisi && choisi > 0
                        ? choisi
                        : new CentraleOptions().CouvertureViseeJours;
                    var detail = await _repository.GetBesoinsDeSaisonDetailAsync(Math.Max(horizon, _joursStockSaison));
                    // Item1 becomes the need per product, and its keys later restrict
                    // BuildSuggestionsAsync to those products.
                    besoinsSaison = detail.ToDictionary(kv => kv.Key, kv => kv.Value.Item1);
                    foreach (var (produitId, valeurs) in detail)
                    {
                        _anDernier[produitId] = valeurs.Item1;
                        _picDans[produitId] = valeurs.Item2;
                    }
                }
                catch
                {
                    // If seasonal reading fails, the load continues without a product filter
                    // instead of aborting.
                    besoinsSaison = null;
                }
            }

            var lignes = await _repository.BuildSuggestionsAsync(
                besoinsSeulement,
                TypeProduit,
                false,
                _horizonChoisi,
                besoinsSaison != null ? besoinsSaison.Keys.ToList() : null);

            foreach (var ligne in lignes)
            {
                // Each new line is subscribed so that later edits reach OnLignePropertyChanged.
                ligne.PropertyChanged += OnLignePropertyChanged;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Lignes.ReplaceAll(lignes);
                // The edits captured before clearing are re-applied only after ReplaceAll has put
                // the fresh lines in place.
                ReporterPreparation(prepare);
                RecomputeTotals();
                RaisePropertyChanged(nameof(ObjectifCouverture));
            });

            // These tasks are not awaited and can finish after IsLoading has gone back to false.
            _ = AppliquerConditionsFournisseurAsync(lignes);
            _ = CompleterSuggestionsAsync(lignes);
            _ = HydraterLignesAsync(lignes);
        }
        finally
        {
            // The loading flag is reset even when the build throws.
            IsLoading = false;
        }
    }
}
