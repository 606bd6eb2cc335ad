/*
 * Adds "trace" actions to grid row menus, to right-clicks on list rows and to a Ctrl+Shift+T
 * shortcut, then opens a non-modal window on the lot or product resolved from the row. Every
 * static entry point resolves a CibleTrace through TraceCibleResolver and checks "Read" permission
 * on the "Lots" resource. It then hands the target to Demander, which calls the interceptor when
 * one is set or else the container's TraceService instance. That instance keeps one window and
 * view model, reuses them across calls and clears them when the window closes. Installer must run
 * before the menus or shortcut appear; later calls do nothing.
 */
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Produits.Trace;

public class TraceService
{
    /// <summary>
    /// Keeps Installer from registering its handlers more than once.
    /// </summary>
    private static bool _installe;

    private readonly TraceStockRepository _repository;

    /// <summary>
    /// Owned by this instance; set together on first open and cleared together by the window's
    /// Closed handler.
    /// </summary>
    private TraceWindow _fenetre;
    private TraceViewModel _viewModel;

    public const string Ressource = "Lots";

    /// <summary>
    /// When set, Autorise returns its result instead of asking the security service.
    /// </summary>
    internal static System.Func<bool> AutorisationForcee;
    /// <summary>
    /// When set, Demander passes the target here and no window opens.
    /// </summary>
    internal static System.Action<CibleTrace> OuvertureInterceptee;

    public TraceService(TraceStockRepository repository) => _repository = repository;

    public static void Installer()
    {
        if (_installe)
        {
            return;
        }
        _installe = true;

        SpDataGrid.RowMenuProviders.Add(EntreesMenu);
        SpDataGrid.RowKeyHandlers.Add(Raccourci);

        // Class handler: it fires for every ListBoxItem in the application, so any list whose row
        // data resolves to a lot or product gets the menu.
        EventManager.RegisterClassHandler(typeof(ListBoxItem), FrameworkElement.ContextMenuOpeningEvent,
            new ContextMenuEventHandler(OnMenuLigneDeListe));
    }

    internal static void OnMenuLigneDeListe(object sender, ContextMenuEventArgs e)
    {
        // Any failure is swallowed so a right-click never throws out of the class handler.
        try
        {
            // ComboBoxItem derives from ListBoxItem, so drop-down entries are excluded explicitly.
            if (e.Handled || sender is not ListBoxItem { } ligne || ligne is ComboBoxItem)
            {
                return;
            }
            // An element at or above the click that has its own ContextMenu keeps it; the trace
            // menu is not shown.
            if (PorteDejaUnMenu(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // Empty when the row resolves to no target or permission is denied, leaving the event
            // to default handling.
            var entrees = Entrees(ligne.DataContext).ToList();
            if (entrees.Count == 0)
            {
                return;
            }

            var menu = new ContextMenu
            {
                PlacementTarget = ligne,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };
            foreach (var entree in entrees)
            {
                menu.Items.Add(entree);
            }
            menu.IsOpen = true;
            // Marking the event handled keeps WPF from opening another menu for the same click.
            e.Handled = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Climbs the visual parent first and falls back to the logical parent, so content elements
    /// that are not Visuals still reach their containers.
    /// </summary>
    private static bool PorteDejaUnMenu(DependencyObject noeud)
    {
        while (noeud is not null)
        {
            if (noeud is FrameworkElement { ContextMenu: not null })
            {
                return true;
            }
            noeud = noeud is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(noeud)
                      ?? System.Windows.LogicalTreeHelper.GetParent(noeud)
                : System.Windows.LogicalTreeHelper.GetParent(noeud);
        }
        return false;
    }

    /// <summary>
    /// Any failure resolving the security service means no access.
    /// </summary>
    public static bool Autorise()
    {
        if (AutorisationForcee is not null)
        {
            return AutorisationForcee();
        }
        try
        {
            return ContainerLocator.Container.Resolve<ISecurityService>().CanExecute(Ressource, "Read");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the container is missing or resolution fails; Demander then does nothing.
    /// </summary>
    private static TraceService Courant
    {
        get { try { return ContainerLocator.Container?.Resolve<TraceService>(); } catch { return null; } }
    }

    internal static IEnumerable<object> EntreesMenu(SpDataGrid grille, object ligne) => Entrees(ligne);

    /// <summary>
    /// Iterator: resolution and permission run only when enumerated. A row with both a lot and a
    /// product yields two items, lot first, each forcing its own view.
    /// </summary>
    public static IEnumerable<object> Entrees(object ligne)
    {
        var cible = TraceCibleResolver.Resoudre(ligne);
        if (cible.EstVide || !Autorise())
        {
            yield break;
        }
        if (cible.AUnLot)
        {
            yield return Item("Trace du lot",
                "Toute la vie de ce lot : réception, ventes, retours, avoirs, pertes, ajustements (Ctrl+Maj+T)",
                () => { var c = cible; c.VueProduit = false; Demander(c); });
        }
        if (cible.AUnProduit)
        {
            yield return Item("Trace du produit",
                "Tous les flux du produit, tous lots confondus : provenance, destination, clients, fournisseurs",
                () => { var c = cible; c.VueProduit = true; Demander(c); });
        }
    }

    public static bool OuvrirPour(object ligne)
    {
        var cible = TraceCibleResolver.Resoudre(ligne);
        if (cible.EstVide || !Autorise())
        {
            return false;
        }
        var c = cible;
        // A row with a product but no lot opens the product view.
        c.VueProduit = !cible.AUnLot;
        Demander(c);
        return true;
    }

    private static void Demander(CibleTrace cible)
    {
        if (OuvertureInterceptee is not null)
        {
            OuvertureInterceptee(cible);
            return;
        }
        Courant?.Ouvrir(cible);
    }

    /// <summary>
    /// The automation id comes from the title, e.g. "Trace du lot" gives "Trace_du_lot".
    /// </summary>
    private static MenuItem Item(string titre, string infobulle, System.Action action)
    {
        var icone = new TextBlock
        {
            Text = "\u27F2",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var item = new MenuItem
        {
            Header = titre,
            ToolTip = infobulle,
            Icon = icone,
            FontWeight = FontWeights.SemiBold
        };
        AutomationProperties.SetAutomationId(item, "Trace_" + titre.Replace(' ', '_'));
        item.Click += (_, _) => action();
        return item;
    }

    public static bool EstRaccourci(Key key, Key systemKey, ModifierKeys modificateurs)
        => (key is Key.T || systemKey is Key.T) && modificateurs == (ModifierKeys.Control | ModifierKeys.Shift);

    internal static bool Raccourci(SpDataGrid grille, object ligne, KeyEventArgs e)
        => Raccourci(ligne, e.Key, e.SystemKey, Keyboard.Modifiers);

    internal static bool Raccourci(object ligne, Key key, Key systemKey, ModifierKeys modificateurs)
    {
        if (!EstRaccourci(key, systemKey, modificateurs))
        {
            return false;
        }
        var cible = TraceCibleResolver.Resoudre(ligne);
        if (cible.EstVide || !Autorise())
        {
            return false;
        }
        // Unlike the menu, the target goes on without VueProduit being set here.
        Demander(cible);
        return true;
    }

    public void OuvrirLot(int lotId)
    {
        // Ids of zero or below are ignored.
        if (lotId > 0)
        {
            Ouvrir(new CibleTrace(lotId, System.Guid.Empty, null, false, null, null));
        }
    }

    public void OuvrirProduit(System.Guid produitId)
    {
        if (produitId != System.Guid.Empty)
        {
            Ouvrir(new CibleTrace(0, produitId, null, false, null, null));
        }
    }

    /// <summary>
    /// The default target is empty, so the window opens with focus on its search.
    /// </summary>
    public void OuvrirRecherche() => Ouvrir(default);

    // Non modale : la consultation d'un lot ne doit pas figer le poste pendant la vente.
    public void Ouvrir(CibleTrace cible)
    {
        if (!Autorise())
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }
        // Off the UI thread the call is queued on the dispatcher and runs again there, checks
        // included.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => Ouvrir(cible));
            return;
        }

        // Errors while creating, showing or navigating the window are swallowed.
        try
        {
            if (_fenetre is null)
            {
                _viewModel = new TraceViewModel(_repository);
                _fenetre = new TraceWindow(_viewModel);
                // Local copy so the Closed handler clears _ouverte only if it still points to this
                // window and not a newer one.
                var fenetre = _fenetre;
                fenetre.Closed += (_, _) =>
                {
                    // Disposing and clearing here makes the next Ouvrir build a fresh view model
                    // and window.
                    _viewModel?.Dispose();
                    _viewModel = null;
                    _fenetre = null;
                    if (_ouverte == fenetre)
                    {
                        _ouverte = null;
                    }
                };
                _ouverte = fenetre;
                _fenetre.Show();
            }
            else if (_fenetre.WindowState == WindowState.Minimized)
            {
                _fenetre.WindowState = WindowState.Normal;
            }

            _fenetre.Activate();

            if (cible.EstVide)
            {
                _fenetre.FocusRecherche();
            }
            else
            {
                // Not awaited, so Ouvrir returns before navigation finishes.
                _viewModel.NaviguerAsync(cible);
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Static so FermerFenetre can reach the open window without resolving an instance.
    /// </summary>
    private static TraceWindow _ouverte;

    public static void FermerFenetre()
    {
        try
        {
            // Closing raises Closed, which also resets the instance fields.
            _ouverte?.Close();
        }
        catch
        {
            // Fenetre deja fermee : sans objet
        }
        _ouverte = null;
    }
}
