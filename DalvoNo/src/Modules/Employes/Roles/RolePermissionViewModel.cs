using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.DataAccess;
using Microsoft.EntityFrameworkCore;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation.Regions;
using Prism.Services.Dialogs;
using System.Dynamic;
using DalvoNo.Core.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// Configuration des permissions par rôle (cahier — Paramétrage utilisateurs).
/// Matrice rôle × écran × action: l'administrateur décoche ce qu'un rôle peut faire
/// et l'enregistre; les employés héritent alors du rôle qui leur est attribué.
/// </summary>
[SecureResource("RolePermission")]
public partial class RolePermissionViewModel : ManyToManyEntityViewModel<RoleSet, PermissionCatalogSet, RolePermissionSet>,
    IViewModelHeader, Prism.Regions.INavigationAware
{
    private readonly Repository<PermissionCatalogSet> _catalogRepo;
    private readonly IDialogService _dialogService;
    private readonly RolesService _roles;

    private List<PermissionCatalogSet> _catalogue = new();             // tout le catalogue (actif)
    private readonly HashSet<int> _accordees = new();                  // permissions cochées (rôle affiché)

    /// <summary>Droits « résumés » de chaque rôle (nb. employés, nb. permissions) pour la liste de gauche.</summary>
    private Dictionary<int, ResumeRole> _resumes = new();

    /// <summary>Matrice rôle × écran × action de chaque rôle, pour filtrer la liste par le droit.</summary>
    private Dictionary<int, HashSet<int>> _matrices = new();

    private bool _poseEnCours;                                          // évite la boucle des changements projetés

    /// <summary>L'administrateur a TOUJOURS tous ses droits (ce n'est pas modifiable).</summary>
    public bool EstRoleAdmin => RolesSysteme.EstAdmin(Entity?.Code);

    /// <summary>Le vendeur porte les droits d’origine de l’application.</summary>
    public bool EstRoleVendeur => RolesSysteme.EstVendeur(Entity?.Code);

    /// <summary>La matrice de l'administrateur se lit mais ne se modifie pas.</summary>
    public bool MatriceModifiable => !EstRoleAdmin;

    /// <summary>Bouton « Cloner » de la grille maître.</summary>
    public AppCommand<IPKable<int>> ClonerCommand { get; }

    private bool _accordeesSeulement;                                   // filtre « droits accordés seulement »
    private string _synthese;                                           // « N droit(s) accordé(s) »
    private string _filtre;                                             // terme saisi
    private string _filtreMatrice;                                      // terme appliqué à la matrice

    /// <summary>Synthèse du rôle affiché (« 12 droit(s) accordé(s) »).</summary>
    public string Synthese
    {
        get => _synthese;
        private set => SetProperty(ref _synthese, value);
    }

    /// <summary>N'afficher que les permissions accordées (utile pour vérifier un vendeur et ajuster).</summary>
    public bool AccordeesSeulement
    {
        get => _accordeesSeulement;
        set
        {
            if (SetProperty(ref _accordeesSeulement, value)) ReconstruireGroupes();
        }
    }

    /// <summary>
    /// Principal UI binding: one collapsible group per resource (screen); inside, a CHECKBOX for
    /// EVERY permission that resource supports.
    /// Organized by resource name (Permissions › Employés).
    /// </summary>
    public ObservableCollection<RolePermissionGroupUI> GroupedPermissions { get; }

    #region Tout cocher / Tout décocher (un geste, plusieurs droits)

    /// <summary>Coche (ou décoche) tous les droits visibles selon le filtre éventuel.</summary>
    public ICommand ToutCocherCommand { get; }
    public ICommand ToutDecocherCommand { get; }
    public ICommand RetablirOrigineCommand { get; } // vendeur uniquement

    private async Task RetablirOrigineAsync()
    {
        // Only the sales-staff role has a default matrix to return to.
        if (Entity == null || !EstRoleVendeur) return;
        if (MessageBox.Show(
                "Remettre la matrice de ce rôle sur les droits d'origine du Vendeur ?\n\n" +
                "Les cases seront recochées comme à l'installation ; rien n'est enregistré " +
                "tant que vous ne validez pas.",
                "Droits d'origine", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            var origine = await _roles.MatriceOrigineVendeurAsync();
            // The default rights replace the checkboxes only; nothing is stored until the role is
            // saved.
            await Application.Current.Dispatcher.InvokeAsync(() => PreparerMatrice(origine));
        }
        catch (Exception ex) { _dialogService.ShowWarning("Lecture des droits d'origine impossible : " + ex.Message, "Avertissement"); }
    }

    private void BasculerAffichees(bool accorde)
    {
        if (!MatriceModifiable) return; // la matrice de l'administrateur est fixe
        // Only rows currently shown are switched, so with a search or the granted-only filter
        // active the hidden rights keep their state. The list is copied first because each change
        // can rebuild the groups.
        foreach (var ligne in GroupedPermissions.SelectMany(g => g.Actions).ToList()) ligne.Granted = accorde;
    }

    #endregion

    /// <summary>Filtre la liste des matrices de rôles (grille maître).</summary>
    public string Filtre
    {
        get => _filtre;
        set
        {
            // Affiche non seulement les rôles dont le NOM contient le terme, mais aussi ceux dont
            // un DROIT correspond (recherche croisée) : chercher « Caisse » ou « Rapports » montre
            // ainsi toutes les matrices qui donnent ce droit.
            if (!SetProperty(ref _filtre, value)) return;
            // The trimmed term also becomes the matrix filter, so the same search narrows both the
            // role list and the visible rights.
            var terme = _filtre?.Trim();
            FiltreMatrice = terme;
            if (string.IsNullOrWhiteSpace(terme))
                RefreshPredicate = null;
            else
            {
                var roles = RolesAccordant(terme);
                // Without a matching right, the filter falls back to name only; the captured list
                // is read every time the predicate runs.
                RefreshPredicate = roles.Count == 0
                    ? r => r.Nom.Contains(terme)
                    : r => r.Nom.Contains(terme) || roles.Contains(r.Id);
            }
            RefreshCommand.Execute();
        }
    }

    /// <summary>Identifiants des rôles dont la matrice donne un droit correspondant au terme.</summary>
    private List<int> RolesAccordant(string terme)
    {
        // Only visible rights count, so a role is not listed for a right the screen cannot show.
        var droits = _catalogue
            .Where(c => RolesService.EstVisible(c.Resource, c.Action))
            .Where(c => ResourceLabels.Get(c.Resource).Contains(terme, StringComparison.OrdinalIgnoreCase)
                     || ResourceLabels.Action(c.Resource, c.Action).Contains(terme, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Id).ToHashSet();
        // An empty set overlaps nothing, so returning early only avoids scanning every matrix.
        if (droits.Count == 0) return new();
        // _matrices comes from RechargerResumesAsync; before it has loaded, the cross search finds
        // no role by right.
        return _matrices.Where(m => m.Value.Overlaps(droits)).Select(m => m.Key).ToList();
    }

    /// <summary>Terme appliqué à la matrice : efface les autres écrans pour ne voir que les droits qui le concernent.</summary>
    public string FiltreMatrice
    {
        get => _filtreMatrice;
        set
        {
            if (SetProperty(ref _filtreMatrice, value)) ReconstruireGroupes();
        }
    }

    /// <summary>Clone the selected role (with its whole permission matrix) as a new, editable role.</summary>
    private async Task ClonerRoleAsync(IPKable<int> cible)
    {
        if (cible == null) return;
        try
        {
            var (copie, n) = await _roles.ClonerAsync(cible.Id);
            _dialogService.ShowSuccess($"Rôle « {copie.Nom} » créé — {n} permission(s) copiée(s).", "Succès");
        }
        catch (Exception ex) { _dialogService.ShowWarning("Clonage impossible : " + ex.Message, "Avertissement"); }
        // The grid reloads even if cloning failed, so it matches the database.
        await RechargerResumesAsync();
        RefreshCommand.Execute();
    }

    /// <summary>Delete a custom role after confirmation (warns when employees are assigned to it).</summary>
    private async Task SupprimerRoleAsync(IPKable<int> cible)
    {
        if (cible == null) return;
        // Roles shipped with the application are refused before any database call; a target that
        // is not a RoleSetDto skips this check and gets the generic name.
        if (cible is RoleSetDto dto && dto.EstParDefaut)
        {
            _dialogService.ShowWarning(
                "« " + dto.Nom + " » est un rôle livré avec l'application : il ne peut pas être supprimé. " +
                "Vous pouvez le renommer, le cloner et modifier ses permissions.", "Avertissement");
            return;
        }
        try
        {
            var nom = (cible as RoleSetDto)?.Nom ?? "ce rôle";
            // The employee count chooses the warning: with assigned staff the message says they
            // will lose every inherited right.
            var nb = await _roles.NbEmployesAsync(cible.Id);
            var message = nb == 0
                ? "Supprimer le rôle « " + nom + " » ?"
                : $"« {nom} » est attribué à {nb} employé(s).\n\nIls se retrouveront SANS rôle, donc " +
                  $"sans aucun droit hérité, jusqu'à ce que vous leur en donniez un autre.\n\nSupprimer ce rôle ?";
            if (MessageBox.Show(message, "Confirmation", MessageBoxButton.OKCancel,
                    nb > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await _roles.SupprimerAsync(cible.Id);
        }
        catch (Exception ex) { _dialogService.ShowWarning("Suppression impossible : " + ex.Message, "Avertissement"); }
        // Summaries and the grid reload whether the delete succeeded, failed or was cancelled
        // before the call.
        await RechargerResumesAsync();
        RefreshCommand.Execute();
    }

    protected override void OnAfterUpdateCompleted()
    {
        base.OnAfterUpdateCompleted();
        // The child matrix follows the (possibly saved) selected role.
        T2s.Clear();
        TempRemoved.Clear();
        if (Entity == null) return;
        // Writing the field and raising the notification by hand skips the FiltreMatrice setter,
        // so the groups are not rebuilt here with the previous role's rights; ChargerMatriceAsync
        // rebuilds them once the new matrix arrives.
        _filtreMatrice = Filtre?.Trim();   // le texte saisi devient le terme de la matrice affichée
        RaisePropertyChanged(nameof(FiltreMatrice));
        _ = ChargerMatriceAsync(Entity.Id);
    }

    /// <summary>Charge en arrière-plan la matrice du rôle choisi et la pose dès qu'elle est prête.</summary>
    private async Task ChargerMatriceAsync(int roleId)
    {
        try
        {
            var accordees = await _roles.PermissionsAccordeesAsync(roleId);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The load runs in the background; if the user picked another role meanwhile, the
                // late result must not overwrite that role's checkboxes.
                if (Entity?.Id == roleId) PreparerMatrice(accordees); // n'écrase pas le choix si on a changé entre-temps
            });
        }
        catch (Exception ex)
        {
            _dialogService.ShowWarning("Lecture des permissions du rôle impossible : " + ex.Message, "Avertissement");
        }
    }

    #region Sauvegarde

    protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
    {
        if (Entity != null)
        {
            // Trimming happens before the empty check, so a name made only of spaces is rejected.
            Entity.Nom = Entity.Nom?.Trim();
            // A blank description is stored as null rather than as an empty or padded string.
            Entity.Description = string.IsNullOrWhiteSpace(Entity.Description) ? null : Entity.Description.Trim();
            if (string.IsNullOrWhiteSpace(Entity.Nom))
            {
                _dialogService.ShowWarning("Le nom du rôle est obligatoire.", "Avertissement");
                return;
            }
            // The current Id is passed so a role can keep its own name when edited.
            if (_roles.NomDejaPris(Entity.Nom, Entity.Id))
            {
                _dialogService.ShowWarning("Un rôle porte déjà le nom « " + Entity.Nom + " ».", "Avertissement");
                return;
            }
            // Le rôle qu'on vient de créer n'existe pas encore dans la grille : sans cela la matrice
            // retombe sur un autre rôle. On le désigne dès que son identifiant est connu.
            if (Entity.Id != 0 && !ProjectedEntities.Contains(SelectedProjectedEntity))
            {
                var nouveau = ProjectedEntities.FirstOrDefault(p => p.Id == Entity.Id);
                if (nouveau != null) SelectedProjectedEntity = nouveau;
            }
        }
        await base.ValiderIPKableAction(unchangedProps);
    }

    private async Task EnregistrerMatriceAsync(RoleSet role)
    {
        if (role == null) return;
        try
        {
            // The administrator's matrix is never written, so its rights cannot be reduced even if
            // _accordees differs.
            if (!RolesSysteme.EstAdmin(role.Code)) // l'administrateur garde toujours les droits
                await _roles.AppliquerMatriceAsync(role.Id, _accordees.ToList());
        }
        catch (Exception ex) { _dialogService.ShowWarning("Les permissions du rôle n'ont pas été enregistrées : " + ex.Message, "Avertissement"); }
        // Summaries reload even after a failed save so the counts reflect what the database holds.
        await RechargerResumesAsync();
    }

    #endregion

    #region Toggle handling & bindings

    private bool _suppress;

    private void HandleToggle(RolePermissionActionUI ui, bool isChecked)
    {
        // Also blocks reentry while the admin checkbox is being set back below.
        if (_suppress) return;
        if (Entity == null) return;
        if (!MatriceModifiable)
        {
            // L'administrateur garde toutes ses permissions : la case ne bouge pas (sinon une
            // perte de droit pouvait s'enregistrer et faire disparaître la matrice).
            _suppress = true;
            ui.Granted = _accordees.Contains(ui.PermissionId);
            _suppress = false;
            return;
        }

        if (isChecked) _accordees.Add(ui.PermissionId);
        else _accordees.Remove(ui.PermissionId);

        // Keep T2 in sync for convention flows.
        if (Entity.Id == 0)
        {
            var existing = T2s.FirstOrDefault(p => p.PermissionId == ui.PermissionId);
            if (isChecked && existing == null)
                T2s.Add(new RolePermissionSet { RoleId = 0, PermissionId = ui.PermissionId, Granted = true });
            else if (!isChecked && existing != null)
                T2s.Remove(existing);
        }
        RafraichirSynthese();
    }

    private void PreparerMatrice(IEnumerable<int> accordees)
    {
        _accordees.Clear();
        foreach (var id in accordees) _accordees.Add(id);
        RaisePropertyChanged(nameof(MatriceModifiable));
        RaisePropertyChanged(nameof(EstRoleAdmin));
        RaisePropertyChanged(nameof(EstRoleVendeur));
        ReconstruireGroupes();
    }

    /// <summary>Identifiants des droits visibles dans l'application (ce qu'on peut cocher).</summary>
    private HashSet<int> Visibles()
        => _catalogue.Where(c => RolesService.EstVisible(c.Resource, c.Action)).Select(c => c.Id).ToHashSet();

    /// <summary>« 12 droit(s) accordé(s) » pour le rôle affiché (pas seulement dans la grille maître).</summary>
    private void RafraichirSynthese()
    {
        foreach (var g in GroupedPermissions) g.RafraichirCompteur();
        var visibles = Visibles();
        // Only visible rights are counted, on both sides, so a granted right that is hidden does
        // not inflate the count; e.g. 14 granted of which 2 hidden gives "12 ... sur N".
        Synthese = $"{_accordees.Count(visibles.Contains)} droit(s) accordé(s) sur {visibles.Count}";
    }

    private void OnListeChangee(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Replacements made by PoserResumes raise this event too; without the flag each
        // replacement would schedule another pass.
        if (_poseEnCours) return;
        // Après l'enregistrement (refresh), Prism recrée des projections : on reporte les droits en place.
        Application.Current?.Dispatcher.BeginInvoke(new Action(PoserResumes));
    }

    /// <summary>Reporte les droits résumés sur les lignes projetées (nb. employés, nb. permissions).</summary>
    private void PoserResumes()
    {
        if (_poseEnCours) return;
        _poseEnCours = true;
        try
        {
            // Rows are replaced by new instances rather than mutated in place, so the grid sees a
            // Replace change; that change comes back through OnListeChangee, which is why the
            // _poseEnCours guard must wrap the whole loop.
            for (int i = 0; i < ProjectedEntities.Count; i++)
            {
                if (ProjectedEntities[i] is not RoleSetDto dto) continue;
                if (!_resumes.TryGetValue(dto.Id, out var r)) continue;
                // Skipping rows already up to date keeps a refresh from firing one Replace
                // notification per role, and ends the loop once the counts agree.
                if (dto.NbEmployes == r.NbEmployes && dto.NbPermissions == r.NbPermissions) continue; // déjà à jour
                var neuf = new RoleSetDto
                {
                    Id = dto.Id, Nom = dto.Nom, Description = dto.Description, EstParDefaut = dto.EstParDefaut, Code = dto.Code,
                    NbEmployes = r.NbEmployes, NbPermissions = r.NbPermissions
                };
                // Swap the selection before replacing the row, otherwise the selected item leaves
                // the collection and the grid selects nothing or another role.
                if (ReferenceEquals(SelectedProjectedEntity, dto)) SelectedProjectedEntity = neuf;
                ProjectedEntities[i] = neuf;
            }
        }
        finally { _poseEnCours = false; }
    }

    /// <summary>Recharge les droits résumés (après une écriture, un court délai laisse à la base le temps de se stabiliser).</summary>
    private async Task RechargerResumesAsync(bool apresEcriture = false)
    {
        try
        {
            // The 600 ms wait only runs when the caller asks for it after a write.
            if (apresEcriture) await Task.Delay(600);
            var resumes = await _roles.ResumesAsync();
            var matrices = await _roles.PermissionsParRoleAsync();
            // Both dictionaries are swapped on the UI thread, where PoserResumes and the filter
            // read them.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _resumes = resumes;
                _matrices = matrices;
                PoserResumes();
            });
        }
        catch { }
    }

    private async Task InitializeCatalogAsync()
    {
        _catalogue = await _catalogRepo.GetAllAsync();
        // The catalogue loads off the UI thread; the groups must be built on the dispatcher since
        // they are bound to the view.
        Application.Current.Dispatcher.Invoke(ReconstruireGroupes);
    }

    private void ReconstruireGroupes()
    {
        // Groupes ordonnancés par libellé d'écran traduit (Permissions › Clients/Employés…).
        var terme = FiltreMatrice?.Trim(); // Filtrer aussi la matrice sur le rôle sélectionné
        var groups = _catalogue.GroupBy(p => p.Resource)
                               .OrderBy(g => ResourceLabels.Get(g.Key))
                               .ToList();
        var filtrer = !string.IsNullOrWhiteSpace(terme);
        // Setting Granted on new rows may call OnChanged; the flag makes HandleToggle ignore those
        // calls so building the groups never changes _accordees.
        _suppress = true; // pas de bascule de droit pendant la construction
        GroupedPermissions.Clear();
        foreach (var g in groups)
        {
            // Resources without a translation are skipped, so their catalogue rights never appear
            // in the matrix and cannot be checked here.
            if (!ResourceLabels.IsKnown(g.Key)) continue; // Clé inconnue sans traduction : pas de groupe brut.

            var capacites = ScreenCapabilities.SupportedActions(g.Key);
            var ecranTraduit = ResourceLabels.Get(g.Key);
            // Si le terme correspond au NOM d'un écran, tous ses droits restent visibles (sinon on
            // se contente des droits dont le libellé le contient — « Caisse » garde Caisse Dépense).
            var ecranRetenu = !filtrer || ecranTraduit.Contains(terme, StringComparison.OrdinalIgnoreCase);
            var group = new RolePermissionGroupUI
            {
                Resource = ecranTraduit,
                IconPath = ResourceIcons.Get(g.Key)
            };
            foreach (var p in g) // only well-formed (resource, action) pairs for which the screen has controls
            {
                // Catalogue pairs the screen has no control for are left out, and so are not
                // counted in the group.
                if (!capacites.Contains(p.Action)) continue;
                var libelleAction = ResourceLabels.Action(g.Key, p.Action);
                if (filtrer && !ecranRetenu && !libelleAction.Contains(terme, StringComparison.OrdinalIgnoreCase))
                    continue;                                                                  // la recherche croisée cible ces droits-là
                if (AccordeesSeulement && !_accordees.Contains(p.Id)) continue; // audit : ne montrer que ce que le rôle a
                group.Actions.Add(new RolePermissionActionUI
                {
                    PermissionId = p.Id,
                    Action = libelleAction,
                    Granted = _accordees.Contains(p.Id),
                    OnChanged = (ui, val) => HandleToggle(ui, val)
                });
            }
            // Empty groups, after the filters, are not shown.
            if (group.Actions.Count > 0) GroupedPermissions.Add(group);
        }
        // The flag is reset only after the loop; an exception inside it would leave every later
        // toggle ignored.
        _suppress = false;
        RafraichirSynthese();
    }

    #endregion

    #region Header & commands

    public string Title => "Gestion des Rôles";

    public ICommand PrimaryCommand { get; set; }

    public IEnumerable<ICommand> SecondaryCommands { get; set; }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Gestion des rôles",
        Icon1Path = "pack://application:,,,/Ressources/Icons/RolePermissionSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/RolePermissionSidebar2.png",
        ToolTip = "Ouvre la configuration des permissions par rôle",
        Resource = "Employes",
        Action = "View"
    };

    public string IconParentCommand => AppCommand.Icon1Path;

    // La liste des rôles se charge à chaque ouverture de l'écran.
    public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
    public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate(RegionNames.TabRegion, nameof(Roles.RolePermissionView)));
    }

    #endregion
}
