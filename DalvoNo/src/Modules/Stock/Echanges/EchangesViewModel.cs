/*
 * Hosts the exchanges screen. The constructor gathers five injected child view models into
 * ViewModels in a fixed order: received, sent, balances, lots and incoming. The view can show them
 * as its sections. A static sidebar AppCommand opens the screen by navigating the main tab region
 * to "EchangesView", the name under which EchangesModule registers the view.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Echanges.Envoyes;
using DalvoNo.Modules.Stock.Echanges.EnLigne;
using DalvoNo.Modules.Stock.Echanges.LotsEchanges;
using DalvoNo.Modules.Stock.Echanges.Recus;
using DalvoNo.Modules.Stock.Echanges.Soldes;

namespace DalvoNo.Modules.Stock.Echanges;

[SecureResource("Echanges")]
public class EchangesViewModel
{
    public IEnumerable<object> ViewModels { get; set; }

    public EchangesViewModel(EchangesRecusJournalViewModel echangesRecusViewModel,
        EchangesEnvoyesJournalViewModel echangesEnvoyesViewModel,
        SoldesEchangesViewModel soldesEchangesViewModel,
        LotsEchangesViewModel lotsEchangesViewModel,
        EchangesEntrantsViewModel echangesEntrantsViewModel)
    {
        ViewModels = new List<object>
        {
            echangesRecusViewModel,
            echangesEnvoyesViewModel,
            soldesEchangesViewModel,
            lotsEchangesViewModel,
            echangesEntrantsViewModel
        };
    }

    /// <summary>
    /// Navigation runs through the WPF dispatcher, so it happens on the UI thread whichever thread
    /// starts the command. It needs PrincipalViewModel.RegionManager to be set before the command
    /// is used.
    /// </summary>
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "EchangesView");
        });
    }

    /// <summary>
    /// The command is static, so the sidebar can show and run it before any EchangesViewModel
    /// instance is built.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () =>
        await AppCommandAction())
    {
        Caption = "Échanges",
        Icon1Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar2.png",
        ToolTip = "Ouvre le suivi des échanges reçus, envoyés, soldes et lots échangés"
    };
}
