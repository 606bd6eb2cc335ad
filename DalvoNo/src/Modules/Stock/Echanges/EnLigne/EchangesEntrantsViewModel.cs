/*
 * Lists the exchange proposals from other pharmacies that are already in the local database, and
 * lets the user accept or refuse the new ones. The constructor builds the commands and starts a
 * load without awaiting it. ChargerAsync reads the newest rows and attaches any import error the
 * repository holds for each one. It then rebuilds Entrants on the UI dispatcher. Accepting or
 * refusing asks for confirmation, deposits an operation through the repository, marks the local
 * status and reloads. EchangeEntrantAffichage wraps each row with its decoded lines, the refusal
 * reason typed by the user, a display total and a status text.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>Vue des propositions d'échange déposées par les autres officines (Stock → Échanges).
/// Les entrées sont déjà en base locale — l'agent les a synchronisées ; accepter ou refuser se
/// fait donc sur le poste, sans attendre le prochain cycle. Chaque décision est aussi déposée
/// dans la file d'opérations. Les entrées que l'agent a tenté d'importer sans y parvenir sont
/// annotées d'un message tant qu'elles ne sont pas intégrées.</summary>
public class EchangesEntrantsViewModel : BindableBase, IViewModelHeader
{
    private readonly EchangeEnLigneRepository _repository;
    private readonly Func<DbContext> _dbFactory;
    private readonly ISecurityService _securityService;
    private readonly IDialogService _dialogService;
    private EchangeEntrantAffichage? _selection;
    private bool _isLoading;

    public string Title => "Propositions en ligne";

    // Icône de l'Accueil des Échanges.
    public string IconParentCommand => EchangesViewModel.AppCommand.Icon1Path;

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand> SecondaryCommands { get; }

    /// <summary>
    /// The instance is never replaced. ChargerAsync only clears and refills it, so bindings keep
    /// the same collection.
    /// </summary>
    public ObservableCollection<EchangeEntrantAffichage> Entrants { get; } = [];

    public EchangeEntrantAffichage? Selection
    {
        get => _selection;
        set => SetProperty(ref _selection, value);
    }

    /// <summary>
    /// Set to true for the whole of each ChargerAsync and reset in its finally block, even when the
    /// load fails.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public DelegateCommand<EchangeEntrantAffichage> AccepterCommand { get; }

    public DelegateCommand<EchangeEntrantAffichage> RefuserCommand { get; }

    public AppCommand RefreshCommand { get; }

    public EchangesEntrantsViewModel(EchangeEnLigneRepository repository, Func<DbContext> dbFactory,
        ISecurityService securityService, IDialogService dialogService)
    {
        _repository = repository;
        _dbFactory = dbFactory;
        _securityService = securityService;
        _dialogService = dialogService;

        RefreshCommand = new AppCommand(async () => await ChargerAsync())
        {
            Caption = "Actualiser",
            Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
            ToolTip = "Recharge les propositions reçues (synchronisées par l'agent)",
        };

        SecondaryCommands = new[] { RefreshCommand };

        // The parameter is the clicked row. A null row or a row that is not decidable is ignored
        // by the target method.
        AccepterCommand = new DelegateCommand<EchangeEntrantAffichage>(async e => await AccepterAsync(e));
        RefuserCommand = new DelegateCommand<EchangeEntrantAffichage>(async e => await RefuserAsync(e));

        // The constructor cannot await, so the task is discarded. ChargerAsync catches its own
        // failures, so nothing escapes from it.
        _ = ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        IsLoading = true;
        // If a reload fails before the dispatcher step, Entrants is never cleared and the rows
        // shown earlier stay on screen.
        try
        {
            using var db = _dbFactory();
            // Sorted newest first on RecuLe and capped at 200 rows. The rows are read untracked
            // because they are only displayed and the context is disposed at the end of the block.
            var entrants = await db.Set<EchangeEntrantSet>()
                .AsNoTracking()
                .OrderByDescending(e => e.RecuLe)
                .Take(200)
                .ToListAsync();

            // The errors are keyed by entrant Id. GetValueOrDefault below gives a null Erreur for
            // any row without an entry.
            var erreurs = await _repository.GetDernieresErreursAsync();

            // Entrants is bound to the view, so it is cleared and refilled only through the
            // dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Entrants.Clear();
                foreach (var entrant in entrants)
                {
                    Entrants.Add(new EchangeEntrantAffichage
                    {
                        Entrant = entrant,
                        // Une proposition déjà intégrée n'affiche plus d'erreur périmée.
                        Erreur = entrant.StatutLocal == StatutEchangeEntrant.Integre
                            ? null
                            : erreurs.GetValueOrDefault(entrant.Id),
                        Lignes = Deserialiser(entrant.LignesJson),
                    });
                }
            });
        }
#pragma warning disable CA1031
        catch
#pragma warning restore CA1031
        {
            // Base locale indisponible ou table absente (base pas encore migrée) : vue vide.
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A null string is read as "[]". Malformed JSON or a literal null both end up as an empty
    /// list, so Lignes is never null.
    /// </summary>
    private static IReadOnlyList<EchangeLigneTransfert> Deserialiser(string? lignesJson)
    {
        try
        {
            return JsonSerializer.Deserialize<List<EchangeLigneTransfert>>(
                lignesJson ?? "[]", EchangeEnLigneRepository.JsonFil) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private Task AccepterAsync(EchangeEntrantAffichage? affichage)
    {
        // Only rows with status Nouveau pass. A row already in AcceptationEnCours, Integre, Refuse
        // or Annule is silently ignored.
        if (affichage is null || !affichage.EstDecidable)
        {
            return Task.CompletedTask;
        }

        // The plan check runs before any confirmation, so no operation is deposited when the
        // feature is not included.
        if (!Core.Services.FormuleOfficine.EchangesEnLigneInclus)
        {
            _dialogService.ShowWarning("Votre formule n'inclut pas les échanges en ligne entre officines.\n"
                + "Les échanges hors ligne et les pharmacies partenaires restent disponibles.",
                "Accepter l'échange");
            return Task.CompletedTask;
        }

        // The dialog result arrives in the callback. The method returns a completed task at once,
        // so the command does not wait for the acceptance to finish.
        _dialogService.ShowConfirmation(
            $"Accepter l'échange de « {affichage.Entrant.ExpediteurNom} » "
            + $"({affichage.Entrant.NbLignes} ligne(s), {affichage.TotalAffiche:N2} DA) ?\n\n"
            + "Les produits entreront en stock (nouveaux lots) et le solde du partenaire sera mis à jour.",
            "Accepter l'échange", async resultat =>
            {
                if (resultat.Result != ButtonResult.OK)
                {
                    return;
                }

                try
                {
                    // The operation is deposited first. If that throws, the local status is left
                    // unchanged. After marking, the status becomes AcceptationEnCours, which makes
                    // the row no longer decidable.
                    await _repository.DeposerOperationAsync(TypeOperationEchange.AcceptationEntrante,
                        transfertPortailId: affichage.Entrant.Id, employeSetId: _securityService.CurrentUserId);
                    await _repository.MarquerEntrantAsync(affichage.Entrant.Id, StatutEchangeEntrant.AcceptationEnCours);
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError($"L'acceptation n'a pas été enregistrée : {ex.Message}", "Accepter l'échange");
                    // Returning here skips the reload, so the list keeps the state it had before
                    // the attempt.
                    return;
                }

                await ChargerAsync();
            });

        return Task.CompletedTask;
    }

    private Task RefuserAsync(EchangeEntrantAffichage? affichage)
    {
        if (affichage is null || !affichage.EstDecidable)
        {
            return Task.CompletedTask;
        }

        _dialogService.ShowConfirmation(
            $"Refuser l'échange de « {affichage.Entrant.ExpediteurNom} » "
            + $"({affichage.Entrant.NbLignes} ligne(s), {affichage.TotalAffiche:N2} DA) ?\n\n"
            + "Le partenaire en sera informé.",
            "Refuser l'échange", async resultat =>
            {
                if (resultat.Result != ButtonResult.OK)
                {
                    return;
                }

                try
                {
                    // The same MotifSaisi, possibly null, goes both into the queued operation and
                    // into the local row.
                    await _repository.DeposerOperationAsync(TypeOperationEchange.RefusEntrant,
                        transfertPortailId: affichage.Entrant.Id, motifRefus: affichage.MotifSaisi, employeSetId: _securityService.CurrentUserId);
                    await _repository.MarquerEntrantAsync(affichage.Entrant.Id,
                        StatutEchangeEntrant.Refuse, motifRefus: affichage.MotifSaisi);
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError($"Le refus n'a pas été enregistré : {ex.Message}", "Refuser l'échange");
                    return;
                }
                await ChargerAsync();
            });

        return Task.CompletedTask;
    }
}

/// <summary>Une proposition entrante — modèle nu plus décodage d'affichage.</summary>
public class EchangeEntrantAffichage : BindableBase
{
    private string? _motifSaisi;

    public EchangeEntrantSet Entrant { get; init; } = null!;

    public IReadOnlyList<EchangeLigneTransfert> Lignes { get; init; } = [];

    /// <summary>Motif saisi avant refus (optionnel) — recopié dans l'opération déposée.</summary>
    public string? MotifSaisi
    {
        get => _motifSaisi;
        set => SetProperty(ref _motifSaisi, value);
    }

    /// <summary>
    /// The stored TotalNet wins when it is positive. Otherwise the lines are summed. For example,
    /// TotalNet 0 with lines of 120.50 and 79.50 gives 200.00, and no lines gives 0.
    /// </summary>
    public decimal TotalAffiche => Entrant.TotalNet > 0 ? Entrant.TotalNet : Lignes?.Sum(l => l.TotalNetLigne) ?? 0m;

    /// <summary>Message de la dernière tentative d'import ayant échoué — <see langword="null"/> si
    /// elle a réussi ou si elle n'a pas encore eu lieu.</summary>
    public string? Erreur { get; init; }

    /// <summary>
    /// An error message that is empty or only whitespace counts as no failure.
    /// </summary>
    public bool EnEchec => !string.IsNullOrWhiteSpace(Erreur);

    /// <summary>
    /// A failure message overrides the local status text. A status value not listed below shows an
    /// empty string.
    /// </summary>
    public string StatutAffichage => EnEchec
        ? $"Échec — {Erreur}"
        : Entrant.StatutLocal switch
        {
            StatutEchangeEntrant.Nouveau => "À valider",
            StatutEchangeEntrant.AcceptationEnCours => "Acceptation en cours…",
            StatutEchangeEntrant.Integre => "Intégré au stock",
            StatutEchangeEntrant.Refuse => "Refusé",
            StatutEchangeEntrant.Annule => "Annulé par l'expéditeur",
            _ => "",
        };

    /// <summary>Une décision n'est attendue que d'une proposition nouvelle.</summary>
    public bool EstDecidable => Entrant.StatutLocal == StatutEchangeEntrant.Nouveau;
}
