using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Étend le menu contextuel des grilles : une entrée
/// « 👁 Surveiller la carte… » / « 👁 Carte surveillée — {motif}… » qui ouvre
/// le formulaire unique (signalement). Zéro modification du code des modules
/// concernés : fournisseur de lignes supplémentaires du SpDataGrid.
/// </summary>
public static class CartesSurveilleesMenu
{
    private static bool _installe;

    /// <summary>
    /// Branche le fournisseur une seule fois (garde idempotente).
    /// </summary>
    public static void Installer()
    {
        // The flag is not locked, so two threads calling at once could both add the provider.
        if (_installe)
        {
            return;
        }

        _installe = true;
        SpDataGrid.RowMenuProviders.Add((_, ligne) => Entrees(ligne));
    }

    /// <summary>
    /// Entrées du menu contextuel pour une ligne (exposées pour les tests
    /// d'automatisation : Automation-Id SurveillerCarteNss, motif en libellé).
    /// Ligne sans NSS ⇒ aucune entrée.
    /// </summary>
    public static IEnumerable<object> Entrees(object? ligne)
    {
        // A row without a readable number yields no entry at all, so grids with no card data keep
        // their menu unchanged.
        if (CartesSurveillees.LireLigne(ligne) is not (var nss, var nom))
        {
            yield break;
        }

        var existante = CartesSurveilleesService.Trouver(nss);
        // A user who may not edit still sees an existing flag, but gets no entry to create one.
        if (existante is null && !CartesSurveilleesService.PeutModifier())
        {
            yield break;
        }

        var header = existante is not null
            ? $"👁 Carte surveillée — {CartesSurveillees.Resume(existante)}…"
            : $"👁 Surveiller la carte NSS {nss}…";

        var item = new MenuItem
        {
            Header = header,
            ToolTip = existante is not null
                ? CartesSurveillees.Infobulle(existante)
                : "Signaler cette carte CHIFA partout où son NSS apparaît, et à son insertion dans le lecteur",
            FontWeight = FontWeights.SemiBold
        };
        if (existante is not null)
        {
            // Libellé rouge = signalement existant. Entrée normale sinon.
            item.SetResourceReference(Control.ForegroundProperty, "Danger.Text");
        }
        AutomationProperties.SetAutomationId(item, "SurveillerCarteNss");

        // The number and name are copied into locals so the click handler holds the values from
        // when the menu was built.
        var nss0 = nss;
        // The stored label wins over the row's name so the form reopens with the name saved with
        // the flag.
        var nom0 = existante?.Libelle ?? nom;
        item.Click += (_, _) => SurveillerCarteWindow.Ouvrir(nss0, nom0);

        yield return item;
    }
}
