using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Modules.Produits.Trace;

namespace DalvoNo.Modules.Sorties.Historique;

/// <summary>
/// L'historique d'une vente : chargé à la demande quand la vue apparaît, rechargé quand
/// l'identité de la sortie change, et annulé quand la vue quitte l'arbre — un chargement
/// dépassé ne sert jamais l'historique d'une autre vente.
/// </summary>
public partial class HistoriqueVenteView : UserControl
{
    /// <summary>
    /// Static and shared by every instance of the view, so replacing it affects all of them at
    /// once.
    /// </summary>
    internal static SortieEvenementsRepository Depot { get; set; } = new();

    private CancellationTokenSource? _annulation;
    private bool _charge;

    /// <summary>Identité de la sortie dont on veut l'histoire.</summary>
    public static readonly DependencyProperty SortieIdProperty =
        DependencyProperty.Register(nameof(SortieId), typeof(int), typeof(HistoriqueVenteView),
            new PropertyMetadata(0, (d, _) => ((HistoriqueVenteView)d).Recharger()));

    public static readonly DependencyProperty TitreProperty =
        DependencyProperty.Register(nameof(Titre), typeof(string), typeof(HistoriqueVenteView), new PropertyMetadata("Historique"));

    public static readonly DependencyProperty HauteurMaxProperty =
        DependencyProperty.Register(nameof(HauteurMax), typeof(double), typeof(HistoriqueVenteView), new PropertyMetadata(double.PositiveInfinity));

    public static readonly DependencyProperty ResumeProperty =
        DependencyProperty.Register(nameof(Resume), typeof(string), typeof(HistoriqueVenteView), new PropertyMetadata(""));

    public int SortieId
    {
        get => (int)GetValue(SortieIdProperty);
        set => SetValue(SortieIdProperty, value);
    }

    public string Titre
    {
        get => (string)GetValue(TitreProperty);
        set => SetValue(TitreProperty, value);
    }

    public double HauteurMax
    {
        get => (double)GetValue(HauteurMaxProperty);
        set => SetValue(HauteurMaxProperty, value);
    }

    public string Resume
    {
        get => (string)GetValue(ResumeProperty);
        private set => SetValue(ResumeProperty, value);
    }

    public HistoriqueVenteView()
    {
        InitializeComponent();

        // Loaded can fire again after Unloaded; the flag prevents a second fetch when nothing was
        // cancelled.
        Loaded += (_, _) => { if (!_charge) Charger(); };

        // Quitter l'arbre annule le chargement en cours ET invalide le marqueur : la prochaine
        // apparition recharge (même sortie).
        Unloaded += (_, _) => { if (_annulation is not null) { Annuler(); _charge = false; } };
    }

    /// <summary>Changement d'identité pendant que la vue est affichée : on recharge tout de suite.</summary>
    private void Recharger()
    {
        // Clearing the flag while hidden makes the next Loaded fetch the new sale instead of
        // keeping the old history.
        _charge = false;
        if (IsLoaded) Charger();
    }

    private async void Charger()
    {
        // Cancels the previous load first, so at most one token source is live and only the newest
        // call can display results.
        Annuler();
        _charge = true;

        var id = SortieId;
        // Zero is the property default, so a view without a bound sale lands here instead of
        // querying.
        if (id <= 0) { Afficher(null, "Historique indisponible : la vente n'est pas encore enregistrée."); return; }

        var cts = new CancellationTokenSource();
        _annulation = cts;
        Afficher(null, "Chargement de l'historique…");

        List<GroupeHistorique> recit;
        try
        {
            recit = await Depot.HistoriqueAsync(id, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;   // annulé par Charger ou par la sortie de l'arbre : l'état est déjà à jour
        }
        catch (Exception)
        {
            // The message is shown only if this call is still current; a newer load has already
            // replaced the display otherwise.
            if (_annulation == cts) { _annulation = null; Afficher(null, "Historique illisible pour le moment (base injoignable)."); }
            return;
        }

        // Une autre vente a pris la vue entre-temps : ses données, pas les nôtres.
        if (cts.IsCancellationRequested || _annulation != cts) return;
        _annulation = null;
        cts.Dispose();

        Afficher(recit, recit.Count == 0 ? "Aucun évènement enregistré pour cette vente." : null);
    }

    internal void Afficher(List<GroupeHistorique>? groupes, string? message)
    {
        Liste.ItemsSource = groupes;
        Etat.Text = message ?? "";
        Etat.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;

        NoteReconstitue.Visibility = groupes is not null && groupes.Any(g => g.Reconstitue)
            ? Visibility.Visible : Visibility.Collapsed;

        // Resume is cleared both for loading or error messages (null list) and for an empty
        // history.
        Resume = groupes is null || groupes.Count == 0
            ? ""
            : groupes.Count == 1
                ? "1 moment"
                : $"{groupes.Count} moments · le plus récent en haut";
    }

    private void Annuler()
    {
        var cts = _annulation;
        _annulation = null;
        if (cts is null) return;
        // Cancel can throw when a registered callback fails; the source is disposed whatever
        // happens.
        try { cts.Cancel(); } catch { /* déjà annulé/disposé : sans objet */ }
        cts.Dispose();
    }
}
