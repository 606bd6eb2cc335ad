using System.Windows;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

/// <summary>
/// Fenêtre autonome de prévisualisation d'un document réglementaire.
/// </summary>
public partial class ApercuFicheWindow : Window
{
    public ApercuFicheWindow(ApercuFicheViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Set before loading so dialogs and sharing have a parent.
        viewModel.Fenetre = this;
        UiScale.AttachConsumer(this);
        // Loading starts once the window is shown; a second Loaded event reuses the same task.
        Loaded += async (_, _) => await viewModel.ChargerAsync();
    }

    /// <summary>Ouvre la fiche d'un médicament à partir de son code (<see cref="DocumentsReglementaires"/>).
    /// False si le code est inconnu.</summary>
    public static bool Ouvrir(string code)
    {
        // Also false when there is no running application, so the caller can tell nothing opened.
        if (!DocumentsReglementaires.Existe(code) || Application.Current is null) return false;
        // Invoke marshals to the UI thread, so this can be called from any thread.
        Application.Current.Dispatcher.Invoke(() => Montrer(new ApercuFicheViewModel(code)));
        return true;
    }

    /// <summary>Variante dont le titre et la fonction de construction sont fournis par l'appelant.</summary>
    public static void Ouvrir(string titre, Func<Task<FicheDocument>> construire)
    {
        if (Application.Current is null) return;
        Application.Current.Dispatcher.Invoke(() => Montrer(new ApercuFicheViewModel(titre, construire)));
    }

    private static void Montrer(ApercuFicheViewModel viewModel)
    {
        var parent = Application.Current.MainWindow;
        var window = new ApercuFicheWindow(viewModel);
        // A hidden main window cannot serve as owner, so the window is centred on screen instead.
        if (parent is not null && parent.IsVisible) window.Owner = parent;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
        window.Activate();
    }
}
