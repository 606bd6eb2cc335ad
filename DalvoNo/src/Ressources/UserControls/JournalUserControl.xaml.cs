using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalvoNo.Core.UI.Grid;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Ressources.UserControls;

/// <summary>Une valeur du bandeau de totaux du journal (ex. « Total acquisition : 1 234,56 »).</summary>
public sealed class JournalTotal
{
    /// <summary>
    /// Value is already formatted text, ready to show in the totals bar.
    /// </summary>
    public JournalTotal(string libelle, string valeur)
    {
        Libelle = libelle;
        Valeur = valeur;
    }

    public string Libelle { get; }
    public string Valeur { get; }
}

public partial class JournalUserControl : UserControl
{
    #region Dependency Properties

    public static readonly DependencyProperty EntitiesDataGridProperty =
        DependencyProperty.Register(nameof(EntitiesDataGrid), typeof(UIElement),
            typeof(JournalUserControl), new PropertyMetadata(null, OnEntitiesDataGridChanged));

    public UIElement EntitiesDataGrid
    {
        get => (UIElement)GetValue(EntitiesDataGridProperty);
        set => SetValue(EntitiesDataGridProperty, value);
    }

    /// <summary>
    /// Does nothing for grids that are not SpDataGrid. Columns with an explicit summary type are
    /// never overwritten.
    /// </summary>
    private static void OnEntitiesDataGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not SpDataGrid grid)
            return;

        // Par défaut, chaque colonne numérique sans résumé reçoit une somme.
        // Appliqué tout de suite puis de nouveau au Loaded, pour les colonnes ajoutées après coup.
        void AppliquerParDefaut()
        {
            bool enDefaut = false;
            foreach (GridColumn col in grid.Columns)
            {
                if (col is GridNumericColumn && col.SummaryType == GridSummaryType.None)
                {
                    col.SummaryType = GridSummaryType.Sum;
                    enDefaut = true;
                }
            }

            // The summary row is shown if sums were added here or it was already enabled. It is
            // never turned off here.
            if (enDefaut || grid.ShowSummaryRow)
            {
                grid.ShowSummaryRow = true;
                grid.RefreshSummaries(); // recalcul des axes dont le résumé est déjà posé
            }
        }

        AppliquerParDefaut();
        // This handler is attached each time a grid is assigned and never removed. The Loaded pass
        // picks up numeric columns added after the first pass.
        grid.Loaded += (_, _) => AppliquerParDefaut();
    }

    public static readonly DependencyProperty ThisResourcesProperty =
        DependencyProperty.Register(nameof(ThisResources), typeof(ResourceDictionary),
            typeof(JournalUserControl));

    public ResourceDictionary ThisResources
    {
        get => (ResourceDictionary)GetValue(ThisResourcesProperty);
        set => SetValue(ThisResourcesProperty, value);
    }

    public static readonly DependencyProperty DisplayedEntityResourcesProperty =
        DependencyProperty.Register(nameof(DisplayedEntityResources), typeof(ResourceDictionary),
            typeof(JournalUserControl));

    public ResourceDictionary DisplayedEntityResources
    {
        get => (ResourceDictionary)GetValue(DisplayedEntityResourcesProperty);
        set => SetValue(DisplayedEntityResourcesProperty, value);
    }

    public static readonly DependencyProperty CRUDEntityProperty =
        DependencyProperty.Register(nameof(CRUDEntity), typeof(object), typeof(JournalUserControl));

    public object CRUDEntity
    {
        get => GetValue(CRUDEntityProperty);
        set => SetValue(CRUDEntityProperty, value);
    }

    #endregion

    /// <summary>
    /// Same resource wiring as InnerEntityViewModelUserControl, plus the page-size rule below.
    /// </summary>
    public JournalUserControl()
    {
        InitializeComponent();
        ThisResources = new ResourceDictionary();
        DisplayedEntityResources = new ResourceDictionary();
        CRUDContentControl.Resources = ThisResources;
        DisplayedEntityDialogUserControl.Resources = DisplayedEntityResources;

        // Applique la taille de page des journaux (ParametresCache.TaillePageJournaux)
        // au PageSize du ViewModel, s'il en a un.
        DataContextChanged += (_, e) =>
        {
            // A missing cache or a size of 0 or less leaves the ViewModel's PageSize untouched.
            int taille = ParametresCache.Current?.TaillePageJournaux ?? 0;
            if (taille <= 0 || e.NewValue == null)
                return;

            // Plancher propre au journal : on garde le plus grand des deux.
            if (e.NewValue is IJournalTaillePageMinimale plancherJournal)
                taille = Math.Max(taille, plancherJournal.TaillePageMinimale);

            // Found by reflection, so any ViewModel with a public writable int PageSize takes
            // part, with no interface needed.
            var prop = e.NewValue.GetType().GetProperty("PageSize");
            if (prop != null && prop.CanWrite && prop.PropertyType == typeof(int))
            {
                // Only overwritten when the current value is positive. A ViewModel at 0 keeps its
                // own paging choice.
                if (prop.GetValue(e.NewValue) is int courant && courant > 0 && courant != taille)
                    prop.SetValue(e.NewValue, taille);
            }
        };
    }

    /// <summary>
    /// Libère le ViewModel du journal et déconnecte les DataContext de la vue et de ses enfants.
    /// </summary>
    public void TearDown()
    {
        try
        {
            // The ViewModel is disposed before bindings are cut, while the view still points at
            // it.
            if (DataContext is IDisposable vmd)
                vmd.Dispose();

            // Déconnecte les bindings de l'ancien ViewModel pendant la fermeture.
            DataContext = BindingOperations.DisconnectedSource;

            if (EntitiesDataGrid is FrameworkElement gridFe)
                gridFe.DataContext = BindingOperations.DisconnectedSource;

            // Clearing the grid and the CRUD content lets the closed tab release its visual tree.
            // Any error during teardown is ignored.
            EntitiesDataGrid = null;

            if (CRUDContentControl.Content is FrameworkElement crudFe)
                crudFe.DataContext = BindingOperations.DisconnectedSource;

            CRUDContentControl.Content = null;
        }
        catch { }
    }
}
