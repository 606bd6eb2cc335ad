/*
 * Connects the view model to Prism region navigation and to the sidebar command. OnNavigatedTo
 * subscribes to task-change events, loads everything, starts the feed timer, then applies optional
 * parameters to open the regulatory tab or a given task. Dispose stops the timer and drops the
 * subscription. The static AppCommand asks the tab region, on the UI dispatcher, to show this
 * view.
 */
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Modules.Principal;
using System.Windows;

namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    private readonly Action<Guid> _surModification;

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Removing before adding keeps a single handler when the screen is navigated to again.
        TachesService.TacheModifiee -= _surModification;
        TachesService.TacheModifiee += _surModification;
        await ChargerAsync();
        _minuteurFil.Start();

        // Ouverture directe sur l'échéancier réglementaire.
        if (navigationContext.Parameters?["Onglet"] is string vue && vue == "Reglementation") OngletActif = OngletReglementation;

        if (navigationContext.Parameters?["TacheId"] is Guid id)
        {
            // La tâche demandée doit être visible : sinon on lève le choix d'employé et on montre toutes les tâches.
            if (!TachesAffichees.Any(t => t.Id == id))
            {
                EmployeSelectionne = null;
                Filtre = Filtres.First(f => f.Valeur == "toutes");
            }
            TacheSelectionnee = TachesAffichees.FirstOrDefault(t => t.Id == id) ?? TacheSelectionnee;
        }
    }

    /// <summary>
    /// Returning true makes Prism reuse this instance for every navigation to the view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>Le minuteur et l'abonnement s'arrêtent avec l'écran.</summary>
    public void Dispose()
    {
        _minuteurFil.Stop();
        TachesService.TacheModifiee -= _surModification;
        // With _charge false, a modification event still in flight no longer triggers a refresh.
        _charge = false;
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Tâches de l'officine",
        Icon1Path = @"pack://application:,,,/Ressources/Icons/EmployesSidebar1.png",
        Icon2Path = @"pack://application:,,,/Ressources/Icons/EmployesSidebar2.png",
        ToolTip = "Suivre et contrôler l'avancement des tâches de chaque employé, créer et attribuer des tâches, régler l'agent « pharmacien gérant »",
    };

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(()
            => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "TachesOfficineView"));
    }
}
