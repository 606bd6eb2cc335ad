using System.Globalization;
using System.Windows;
using Prism.Regions;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Navigation vers les objets liés à une tâche : l'écran des tâches, une fiche
/// (document réglementaire), une instance de gabarit, une session, un fournisseur.
/// </summary>
public static class NavigationTaches
{
    /// <summary>
    /// La tâche a-t-elle un objet lié qu'on saurait réellement ouvrir ? Évite le bouton
    /// « Ouvrir » mort : on grise plutôt qu'on n'affiche une erreur sortie de nulle part.
    /// </summary>
    public static bool PeutOuvrir(string? objetType, string? objetId)
    {
        return objetType switch
        {
            "Instance" => int.TryParse(objetId, out _),
            "Session" or "Fournisseur" or "Reglementation" => true,
            // Une fiche doit déclarer un document qu'on sache ouvrir aujourd'hui.
            "Fiche" => DocumentsReglementaires.Existe(objetId),
            "Ecran" => !string.IsNullOrWhiteSpace(objetId),
            _ => false
        };
    }

    /// <summary>Ouvre l'onglet des tâches de l'officine, sur la tâche demandée s'il y en a une.</summary>
    public static void OuvrirEcranTaches(Guid? tacheId)
    {
        // Without a region manager there is nothing to navigate; the call silently does nothing.
        var rm = PrincipalViewModel.RegionManager;
        if (rm == null) return;

        // Navigation touches WPF regions, so it runs on the UI thread; Invoke blocks the caller
        // until it finishes.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (tacheId.HasValue)
            {
                var p = new NavigationParameters();
                p.Add("TacheId", tacheId.Value);
                rm.RequestNavigate("TabRegion", "TachesOfficineView", p);
            }
            else
            {
                rm.RequestNavigate("TabRegion", "TachesOfficineView");
            }

            // Brings the main window to the front so the opened tab is visible even when called
            // from a notification.
            Application.Current.MainWindow?.Activate();
        });
    }

    /// <summary>
    /// Ouvre l'objet lié à une tâche et dit si l'écran est BIEN monté — pas seulement
    /// « la requête a été envoyée ».
    /// </summary>
    public static async Task<bool> OuvrirAsync(string? objetType, string? objetId)
    {
        // A fiche opens in its own window, not in a region, so it bypasses the navigation below.
        if (objetType == "Fiche")
            return ApercuFicheWindow.Ouvrir(objetId!);

        string? vue = null;
        NavigationParameters? p = null;

        switch (objetType)
        {
            case "Instance":
                // Invariant culture keeps the id parse independent of the user's regional
                // settings.
                if (!int.TryParse(objetId, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var id))
                    break;
                vue = "InstancesView";
                p = new NavigationParameters();
                p.Add("Id", id);
                break;

            case "Session":    vue = "SessionJournalView"; break;
            case "Fournisseur": vue = "FournisseurFinancialsView"; break;
            // For "Ecran" the id is taken as the view name itself.
            case "Ecran":      vue = objetId; break;
            case "Reglementation":
                vue = "TachesOfficineView";
                p = new NavigationParameters();
                p.Add("Onglet", "Reglementation");
                break;
        }

        // An unknown type, an unparsable instance id or an empty screen name leaves vue empty and
        // yields false.
        if (string.IsNullOrWhiteSpace(vue) ||
            PrincipalViewModel.RegionManager is not { } rm ||
            Application.Current is not { } app)
            return false;

        async Task<bool> MonterAsync()
        {
            // The navigation callback sets succes before RequestNavigate returns only when
            // navigation completes synchronously; otherwise succes stays false.
            var reussie = await app.Dispatcher.InvokeAsync(() =>
            {
                var succes = false;
                if (p is null)
                    rm.RequestNavigate("TabRegion", vue, (NavigationResult r) => succes = r.Result == true);
                else
                    rm.RequestNavigate("TabRegion", vue, (NavigationResult r) => succes = r.Result == true, p);
                return succes;
            });

            // Le contrôle de la tâche veut un écran MONTÉ et non « requête envoyée ».
            if (!reussie)
                return false;

            // Background priority lets pending layout and loading work run first, so the view
            // check sees the region after the navigation settled.
            return await app.Dispatcher.InvokeAsync(() =>
            {
                // Sans région connue, on s'en tient au résultat de la navigation.
                var rms = rm.Regions;
                if (rms.ContainsRegionWithName("TabRegion"))
                {
                    var vues = rms["TabRegion"].Views.Cast<object>();
                    // The check compares the view's type name to the requested view name, so it
                    // only holds when both match exactly.
                    bool Montee(object v) =>
                        string.Equals(v.GetType().Name, vue, StringComparison.Ordinal);

                    if (!vues.Any(Montee))
                        return false;
                }
                app.MainWindow?.Activate();
                return true;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // Any exception during navigation is reported as "not opened" rather than propagated to
        // the caller.
        try
        {
            return await MonterAsync();
        }
        catch
        {
            return false;
        }
    }
}
