using System.Windows;
using DalvoNo.Core.Base;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Stock;

/// <summary>
/// Réglages d'un journal d'entrées (<see cref="EntityJournal{T}"/>) : titres, icônes de la
/// barre latérale et noms des vues du journal et de la saisie d'une entrée.
/// </summary>
public class EntreeJournalConfig<T>
{
    public string Title { get; set; } = string.Empty;
    public string AppCommandTitle { get; set; } = string.Empty;
    /// <summary>Libellé de la commande de création (« Entrée », « Instance »...).</summary>
    public string NouvelleEntreeCommandCaption { get; set; } = string.Empty;
    public string? AppCommandIcon1Path { get; set; }
    public string? AppCommandIcon2Path { get; set; }
    public string IconParentCommand { get; set; } = string.Empty;
    /// <summary>Vue du journal, dans la région des onglets.</summary>
    public string EntreeJournalViewName { get; set; } = string.Empty;
    /// <summary>Vue de saisie d'une entrée ; vide quand le journal ne crée ni ne modifie rien.</summary>
    public string EntreeViewName { get; set; } = string.Empty;

    /// <summary>Entrée de la barre latérale : ouvre <see cref="EntreeJournalViewName"/> dans les onglets.</summary>
    public AppCommand CommandeBarreLaterale() => new(() => Application.Current.Dispatcher.InvokeAsync(() =>
        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", EntreeJournalViewName)))
    {
        Caption = AppCommandTitle,
        Icon1Path = AppCommandIcon1Path,
        Icon2Path = AppCommandIcon2Path,
    };
}
