/*
 * Holds only the static command for the database settings entry; its action is empty, so invoking
 * it changes nothing.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.DB;

[SecureResource("DB")]
public class DBViewModel
{
    public static AppCommand AppCommand { get; set; } = new AppCommand(AppCommandAction)
    {
        Caption = "Base de données",
        Icon1Path = "pack://application:,,,/Ressources/Icons/BDSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/BDSidebar2.png",
        ToolTip = "Accède aux paramètres de la base de données"
    };

    private static void AppCommandAction() { }
}
