/*
 * Drives keyboard focus while counting on the inventory screen. After load, it finds the search
 * box, quantity, units and validate button by name inside contentControl, then moves focus as
 * events come from InventairesViewModel and its multi-level search. Choosing a second-level search
 * item or having a count refused puts the cursor on the quantity, with its text selected. Enter on
 * the quantity goes to units when bulk is available and validates otherwise; Enter on units
 * validates. Validation always goes through the button's own command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalvoNo.Core.UI.Input;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Onglet de saisie terrain du comptage : le curseur suit la saisie (recherche, quantité,
/// unités) et Entrée valide le comptage.
/// </summary>
public partial class InventaireView
{
    /// <summary>
    /// These controls are found by name in the visual tree and stay null until ResoudreChamps finds
    /// them. Handlers search again whenever the one they need is still null.
    /// </summary>
    private TextBox? textBox;
    private SpMaskedTextBox? qteInventaire;
    private SpMaskedTextBox? unitesInventaire;
    private Button? boutonValider;

    public InventaireView()
    {
        InitializeComponent();
        Loaded += AfterLoadedHandler;
    }

    private void AfterLoadedHandler(object sender, RoutedEventArgs e)
    {
        ResoudreChamps();
        textBox?.Focus();

        if (DataContext is InventairesViewModel inventairesViewModel)
        {
            // Unsubscribing before subscribing keeps a single handler for each event, even if
            // Loaded fires more than once.
            inventairesViewModel.MultiLevelSearchViewModel.TL2SelectedItemEvent -= InputRequestedHandler;
            inventairesViewModel.MultiLevelSearchViewModel.TL2SelectedItemEvent += InputRequestedHandler;
            inventairesViewModel.InputRequested -= OnVmInputRequested;
            inventairesViewModel.InputRequested += OnVmInputRequested;
            inventairesViewModel.ComptageRefuse -= OnComptageRefuse;
            inventairesViewModel.ComptageRefuse += OnComptageRefuse;
        }
    }

    private void ResoudreChamps()
    {
        // Each lookup overwrites its field, so a control missing from the current content leaves
        // that field null.
        textBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(contentControl, "SearchTextBox");
        qteInventaire = VisualTreeHelpers.FindVisualChildByName<SpMaskedTextBox>(contentControl, "qteInventaire");
        unitesInventaire = VisualTreeHelpers.FindVisualChildByName<SpMaskedTextBox>(contentControl, "unitesInventaire");
        boutonValider = VisualTreeHelpers.FindVisualChildByName<Button>(contentControl, "validerComptage");
    }

    private void OnVmInputRequested(object? sender, EventArgs e)
    {
        textBox?.Focus();
    }

    /// <summary>
    /// Comptage refusé : le comptage est redemandé immédiatement.
    /// </summary>
    private void OnComptageRefuse(object? sender, EventArgs e)
    {
        // A null quantity field triggers one more lookup; Saisir tolerates a field that is still
        // null.
        if (qteInventaire is null) ResoudreChamps();
        Saisir(qteInventaire);
    }

    private void InputRequestedHandler(object? sender, EventArgs e)
    {
        // A null sender is ignored and focus does not move.
        if (sender is null) return;

        ResoudreChamps();

        // Focus is queued on the dispatcher at Input priority, so it is applied after the current
        // selection handler has returned.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Saisir(qteInventaire);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Entrée sur la quantité : unités si le vrac est disponible, sinon comptage validé.</summary>
    private void QteComptePreviewKeyDownHandler(object sender, KeyEventArgs e)
    {
        if (!EstEntree(e)) return;
        // Marking Enter handled stops the text box from processing the key any further.
        e.Handled = true;

        // Bulk availability is read from the sender's DataContext; any other DataContext skips
        // units and validates.
        if (sender is FrameworkElement { DataContext: InventairesViewModel vm } && vm.VracDisponible)
        {
            if (unitesInventaire is null) ResoudreChamps();
            Saisir(unitesInventaire);
            return;
        }

        ValiderAuClavier();
    }

    private void UnitesComptePreviewKeyDownHandler(object sender, KeyEventArgs e)
    {
        if (!EstEntree(e)) return;
        e.Handled = true;
        ValiderAuClavier();
    }

    private static bool EstEntree(KeyEventArgs e)
        => e.Key == Key.Return || e.Key == Key.Enter;

    private static void Saisir(SpMaskedTextBox? champ)
    {
        champ?.Focus();
        champ?.SelectAll();
    }

    /// <summary>
    /// Valide le comptage depuis le clavier. Même porte que le
    /// bouton lui-même (CanExecute) puis Execute : la commande garde seule les règles.
    /// </summary>
    private void ValiderAuClavier()
    {
        if (boutonValider is null) ResoudreChamps();
        // A hidden or disabled button means nothing happens, the same as a mouse click would
        // allow.
        if (boutonValider is null || !boutonValider.IsVisible || !boutonValider.IsEnabled) return;

        var commande = boutonValider.Command;
        var parametre = boutonValider.CommandParameter;
        if (commande is not null && commande.CanExecute(parametre))
            commande.Execute(parametre);
    }
}
