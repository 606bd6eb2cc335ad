/*
 * Shows CHIFA sales in a rejection journal and lets the user record rejected lines and mark a
 * rejection as corrected. Consulting a row reloads the full sale, attaches its lines and cascades
 * the sale-level IsRejected flag to those lines. Saving first validates the rejected lines. It
 * then recalculates the parent totals, updates each line and then the parent, and refreshes the
 * journal row. Marking as corrected sets the flag on both the sale and the row, then runs the same
 * save.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;

/// <summary>
/// ViewModel du journal des ordonnances CHIFA rejetées (SortieVenteChifaSet).
/// </summary>
[SecureResource("RejetsChifa")]
public partial class RejetsChifaViewModel : EntityViewModel<SortieVenteChifaSet>, IViewModelHeader
{
    /// <summary>
    /// The line repository is separate from the base repository, which handles the parent sale, so
    /// lines are loaded and updated on their own.
    /// </summary>
    readonly Repository<LigneSortieChifaSet> _ligneRepository;

    #region IViewModelHeader

    private IEnumerable<ICommand>? _secondaryCommands;
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/RejetsSidebar1.png";
    public string Title => "Rejets CHIFA";
    public ICommand? PrimaryCommand => null;
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??= [RefreshCommand];

    private bool _rejetsSeulementActif;
    /// <summary>Filtre local : afficher uniquement les ordonnances rejetées non corrigées.</summary>
    public bool RejetsSeulementActif
    {
        get => _rejetsSeulementActif;
        // Prism's SetProperty returns false when the value is unchanged, so the filter is
        // reapplied only on a real change.
        set { if (SetProperty(ref _rejetsSeulementActif, value)) AppliquerFiltre(); }
    }

    private RejetChifaJournalEntity? _selectedRejet;
    /// <summary>Saisie d'une ligne en cours : l'entité destinée à RefreshEntityAsync.</summary>
    public RejetChifaJournalEntity? SelectedRejet
    {
        get => _selectedRejet;
        private set => SetProperty(ref _selectedRejet, value);
    }

    private string? _validationMessage;
    public string? ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            SetProperty(ref _validationMessage, value);
            // HasValidationError is derived from the message, so its change is raised here by
            // hand. An empty string clears it.
            RaisePropertyChanged(nameof(HasValidationError));
        }
    }

    public bool HasValidationError => !string.IsNullOrEmpty(_validationMessage);

    public AppCommand SauvegarderRejetCommand { get; }
    public AppCommand MarquerCorrigeCommand { get; }

    #endregion

    #region AppCommand

    public static AppCommand AppCommand { get; set; } = new(async () =>
    {
        await AppCommandAction();
    })
    {
        Caption = "Rejets CHIFA",
        ToolTip = "Ouvre le journal des ordonnances CHIFA rejetées par l'organisme",
        Icon1Path = @"pack://application:,,,/Ressources/Icons/RejetsSidebar1.png",
        Icon2Path = @"pack://application:,,,/Ressources/Icons/RejetsSidebar2.png"
    };

    /// <summary>
    /// Unlike the sales journal, this navigation does not check for an open session.
    /// </summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "RejetsChifaView");
        });

    #endregion

    #region Actions

    private async Task ConsultEntityAction(RejetChifaJournalEntity entity)
    {
        if (entity is null) return;
        // Errors from a previously consulted sale are cleared before the new one loads.
        ValidationMessage = string.Empty;

        // The sale is fetched again by Id rather than taken from the projected row. If it no
        // longer exists, nothing is displayed.
        var sortie = await _repository.GetFirstOrDefaultAsync(s => s.Id == entity.Id);
        if (sortie is null) return;

        var lignes = await _ligneRepository.GetOffsetPaginatedResultsAsync(
            l => l.SortieId == entity.Id, "", 0, 1);
        // The collection is cleared before the loaded lines are added, so lines already on the
        // entity are not duplicated.
        sortie.LigneSortieSets.Clear();
        foreach (var l in lignes)
            sortie.LigneSortieSets.Add(l);

        // Écoute IsRejected au niveau sortie → cascade automatique vers les lignes.
        sortie.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(sortie.IsRejected))
                CascaderRejetGlobal(sortie);
        };

        // The full sale is stored on the row, and SelectedRejet is set, before the commands
        // re-evaluate, so the save and mark commands see the new selection.
        entity.SortieEntity = sortie;
        SelectedRejet = entity;
        DisplayedEntity = entity;

        // Rafraîchir les commandes
        SauvegarderRejetCommand.RaiseCanExecuteChanged();
        MarquerCorrigeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Propage IsRejected du niveau global vers toutes les lignes.
    /// </summary>
    private static void CascaderRejetGlobal(SortieVenteChifaSet sortie)
    {
        foreach (var l in sortie.LigneSortieSets.OfType<LigneSortieChifaSet>())
        {
            // Rejecting the sale rejects each line for its full reimbursed quantity. For example,
            // QteRemboursee 3 gives QteRejetee 3. Un-rejecting only clears the flag and leaves
            // QteRejetee as it was.
            if (sortie.IsRejected)
            {
                l.IsRejected = true;
                l.QteRejetee = l.QteRemboursee;
            }
            else
            {
                l.IsRejected = false;
            }
        }
    }

    /// <summary>
    /// Valide les lignes rejetées saisies : quantité positive et motif non vide.
    /// </summary>
    private bool ValiderLignesRejetees(IEnumerable<LigneSortieChifaSet> lignes)
    {
        var erreurs = new StringBuilder();
        // The counter advances only over rejected lines. "Ligne 2" therefore names the second
        // rejected line without a product, not the second line of the sale.
        int num = 1;
        foreach (var ligne in lignes.Where(l => l.IsRejected))
        {
            var designation = string.IsNullOrWhiteSpace(ligne.Produit) ? $"Ligne {num}" : ligne.Produit;
            // A single line can add two messages, one for the quantity and one for the missing
            // reason.
            if (ligne.QteRejetee <= 0)
                erreurs.AppendLine($"• {designation} : la quantité rejetée doit être supérieure à 0.");
            if (string.IsNullOrWhiteSpace(ligne.MotifRejet))
                erreurs.AppendLine($"• {designation} : le motif de rejet est obligatoire.");
            num++;
        }

        if (erreurs.Length > 0)
        {
            // TrimEnd removes the trailing newline left by AppendLine, so the message does not end
            // with an empty line.
            ValidationMessage = erreurs.ToString().TrimEnd();
            return false;
        }

        ValidationMessage = string.Empty;
        return true;
    }

    private async Task SauvegarderRejetAsync()
    {
        var sortie = SelectedRejet?.SortieEntity;
        if (sortie is null) return;

        var lignes = sortie.LigneSortieSets.OfType<LigneSortieChifaSet>().ToList();

        // When validation fails, nothing is written. The errors are left in ValidationMessage for
        // the view.
        if (!ValiderLignesRejetees(lignes)) return;

        try
        {
            // Recalculer les agrégats financiers dans le parent
            sortie.RecalculerAggregatsLignes(lignes);

            // Sauvegarder les lignes modifiées
            foreach (var ligne in lignes)
                await _ligneRepository.UpdateAsync(ligne);

            // Sauvegarder le parent
            await _repository.UpdateAsync(sortie);

            // Actualiser le journal
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // This refreshes the journal row that was just saved, using SelectedRejet as the
                // parameter.
                RefreshEntityCommand.Execute(SelectedRejet);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'enregistrement : {ex.Message}",
                "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task MarquerCorrigeAsync()
    {
        var sortie = SelectedRejet?.SortieEntity;
        if (sortie is null) return;

        // The flag is set on both the loaded sale, which is persisted, and the journal row, which
        // is shown, so the grid and the database agree after the save.
        sortie.IsRejectionFixed = true;
        SelectedRejet!.IsRejectionFixed = true;

        await SauvegarderRejetAsync();
        // The command's availability and the selection binding are re-evaluated after the save,
        // since IsRejectionFixed has changed.
        MarquerCorrigeCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(SelectedRejet));
    }

    #endregion
}
