/*
 * Exposes a static sidebar command that, when run, asks the shared region manager to show
 * SessionJournalView in the "TabRegion" region.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Abstractions;
using System.Windows;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Modules.Tresorie.JournalCaisses;

[SecureResource("JournalCaisses")]
public class JournalCaissesViewModel
{
    private static async Task AppCommandAction()
    {
        // Navigation is marshalled onto the UI dispatcher so the command can run from any thread.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(Sessions.SessionJournalView));
        });
    }

    /// <summary>
    /// The caption, tooltip and both icon paths are set once, at type initialization.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Journal des caisses",
        ToolTip = "Ouvre l'historique des sessions de caisse ouvertes et clôturées",
        Icon1Path = "pack://application:,,,/Ressources/Icons/JournalCaissesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/JournalCaissesSidebar2.png",
    };
}
