using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Relations;

/// <summary>
/// Une relation réelle d'un client, dans son sens : « A est oncle de B ».
/// </summary>
public class RelationFamilialeEntity : IPKable<int>
{
    public int Id { get; set; }

    public LienParente LienParente { get; set; }

    /// <summary>Le client ouvert est le sujet de la relation quand vrai, l'objet quand faux.</summary>
    public bool EstSujet { get; set; }

    public string SujetNom { get; set; }

    public string LieNom { get; set; }

    /// <summary>Identifiant de l'autre personne de la relation.</summary>
    public int AutreClientId { get; set; }

    /// <summary>L'autre personne de la relation, telle qu'on la voit depuis le client ouvert.</summary>
    public string AutreNom => (EstSujet ? LieNom : SujetNom)?.Trim();

    /// <summary>Phrase complète. Donnée technique du POS : pas de traduction.</summary>
    public string Description => $"{SujetNom?.Trim()} est {LibelleLien} de {LieNom?.Trim()}";

    /// <summary>Libellé du lien, tel qu'on le lit depuis le client ouvert.</summary>
    public string LibelleLien => EnumLabel.Of(LienParente);
}

/// <summary>
/// Un membre de la famille du client, pour la liste « crédit famille ».
/// </summary>
public class MembreFamilleEntity : IPKable<int>
{
    public int Id { get; set; }

    public string Nom { get; set; }

    public string Prenom { get; set; }

    public string NSS { get; set; }

    public string Telephone { get; set; }

    public decimal Solde { get; set; }

    /// <summary>Le client dont on regarde la fiche.</summary>
    public bool EstLeClientConsulte { get; set; }

    public string NomComplet => $"{Nom} {Prenom}".Trim();
}

/// <summary>
/// Un client que l'on peut relier au client ouvert. Il porte son état de sélection :
/// la case à cocher ne le perd pas quand la liste est re-filtrée.
/// </summary>
public class CandidatRelationEntity : BindableBase, IPKable<int>
{
    private bool isSelected;

    public int Id { get; set; }

    public string Nom { get; set; }

    public string Prenom { get; set; }

    public string NSS { get; set; }

    public string DateNaissance { get; set; }

    public string Telephone { get; set; }

    public decimal Solde { get; set; }

    public string NomComplet => $"{Nom} {Prenom}".Trim();

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

/// <summary>
/// Valeur d'un <see cref="Enum"/> telle qu'elle est déclarée dans <c>[Display(Name = ...)]</c>.
/// Le résultat est mis en cache par valeur.
/// </summary>
internal static class EnumLabel
{
    private static readonly ConcurrentDictionary<Enum, string> _cache = new();

    public static string Of(Enum value)
    {
        // Keys are boxed enum values, which compare by enum type and numeric value, so two enums
        // sharing a number never share a label. The static lambda captures nothing.
        return _cache.GetOrAdd(value, static v =>
        {
            // For a value that is not a single declared member, such as combined flags or an
            // undefined number, the name matches no field and this is null, so the label falls
            // back to ToString.
            FieldInfo field = v.GetType().GetField(v.ToString());

            DisplayAttribute display = field?
                .GetCustomAttributes(typeof(DisplayAttribute), false)
                .Cast<DisplayAttribute>()
                .FirstOrDefault();

            return display?.Name ?? v.ToString();
        });
    }
}

/// <summary>
/// Relations familiales d'un client : dans quel lien il se trouve, et seulement celui-là.
///
/// Le crédit famille est le solde consolidé des membres de la famille affichés.
/// </summary>
public class RelationsFamilialesViewModel : BindableBase, IDialogAware
{
    private readonly ClientRelationsRepository _repository;

    /// <summary>
    /// Source non filtrée de la liste de candidats. Le filtre de recherche s'applique
    /// dessus, jamais sur <see cref="Candidats"/>, pour que les cases déjà cochées ne
    /// soient pas perdues à chaque frappe dans la recherche.
    /// </summary>
    private List<CandidatRelationEntity> _tousLesCandidats = new();

    public string Title => "Relations familiales";

    public ObservableCollection<RelationFamilialeEntity> Relations { get; } = new();

    public ObservableCollection<CandidatRelationEntity> Candidats { get; } = new();

    public ObservableCollection<MembreFamilleEntity> Famille { get; } = new();

    /// <summary>Tous les liens de parenté proposés au choix.</summary>
    public IEnumerable<LienParente> LiensParente { get; } = Enum.GetValues(typeof(LienParente))
        .Cast<LienParente>()
        .ToList();

    public int ClientId
    {
        get => _clientId;
        private set => SetProperty(ref _clientId, value);
    }

    private readonly IDialogService _dialogService;
    private int _clientId;
    private string _clientNom = string.Empty;
    private LienParente _lienChoisi;
    private CandidatRelationEntity _candidatChoisi;
    private string _recherche = string.Empty;
    private RelationFamilialeEntity _relationChoisie;
    private bool _isBusy;

    public string ClientNom
    {
        get => _clientNom;
        private set
        {
            if (SetProperty(ref _clientNom, value))
            {
                RaisePropertyChanged(nameof(PhraseAjout));
            }
        }
    }

    public LienParente LienChoisi
    {
        get => _lienChoisi;
        set
        {
            if (SetProperty(ref _lienChoisi, value))
            {
                RaisePropertyChanged(nameof(PhraseAjout));
            }
        }
    }

    /// <summary>Le client choisi dans la liste (null si la sélection vient d'être perdue).</summary>
    public CandidatRelationEntity CandidatChoisi
    {
        get => _candidatChoisi;
        set
        {
            if (SetProperty(ref _candidatChoisi, value))
            {
                RaisePropertyChanged(nameof(PhraseAjout));
                AjouterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Relecture du choix avant d'enregistrer : « A est oncle de B ».
    /// Donnée technique du POS : pas de traduction.
    /// </summary>
    public string PhraseAjout
    {
        get
        {
            if (_candidatChoisi == null)
            {
                return "Choisissez un client dans la liste, puis le lien.";
            }

            // The opened client is always written as the subject, matching AjouterAsync, which
            // passes ClientId before the candidate's Id.
            return $"« {ClientNom} est {EnumLabel.Of(LienChoisi)} de {_candidatChoisi.NomComplet} »";
        }
    }

    public string Recherche
    {
        get => _recherche;
        set
        {
            if (SetProperty(ref _recherche, value))
            {
                AppliquerFiltre();
            }
        }
    }

    public RelationFamilialeEntity RelationChoisie
    {
        get => _relationChoisie;
        set
        {
            if (SetProperty(ref _relationChoisie, value))
            {
                SupprimerCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                AjouterCommand.RaiseCanExecuteChanged();
                SupprimerCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Recomputed on every read, and collection changes do not announce it, so RechargerAsync
    /// raises it by hand. Balances 1500.00 and -200.50 give 1299.50.
    /// </summary>
    public decimal TotalFamille => Famille.Sum(m => m.Solde);

    /// <summary>État de repli quand le client n'a pas encore de relation.</summary>
    public string EnteteFamille => Famille.Count == 0
        ? "Ce client n'a encore aucune relation : pas de crédit famille."
        : $"Famille de {Famille.Count} membres · crédit famille : {TotalFamille:N2} DA";

    public DelegateCommand AjouterCommand { get; }

    public DelegateCommand SupprimerCommand { get; }

    public DelegateCommand FermerCommand { get; }

    public event Action<IDialogResult> RequestClose;

    public RelationsFamilialesViewModel(ClientRelationsRepository repository, IDialogService dialogService)
    {
        _repository = repository;
        _dialogService = dialogService;

        // Both lambdas await inside the async methods, which catch repository failures themselves,
        // so nothing escapes the command. Adding needs a focused row, not a ticked box.
        AjouterCommand = new DelegateCommand(async () => await AjouterAsync(), () => !IsBusy && CandidatChoisi != null);
        SupprimerCommand = new DelegateCommand(async () => await SupprimerAsync(), () => !IsBusy && RelationChoisie != null);
        FermerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));
    }

    private void AppliquerFiltre()
    {
        string terme = (_recherche ?? string.Empty).Trim();

        IEnumerable<CandidatRelationEntity> source = _tousLesCandidats;
        if (terme.Length > 0)
        {
            // A null field yields a lifted null compared with 0, which is false, so a null name,
            // NSS or phone never matches and never throws.
            source = source.Where(c =>
                c.NomComplet?.IndexOf(terme, StringComparison.OrdinalIgnoreCase) >= 0 ||
                c.NSS?.IndexOf(terme, StringComparison.OrdinalIgnoreCase) >= 0 ||
                c.Telephone?.IndexOf(terme, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // The same instances are re-added rather than copied, which is why IsSelected survives
        // each keystroke in the search box.
        Candidats.Clear();
        foreach (CandidatRelationEntity candidat in source)
        {
            Candidats.Add(candidat);
        }
    }

    /// <summary>
    /// Recharge les relations, la famille et les candidats, puis remet l'écran en état.
    /// </summary>
    private async Task RechargerAsync()
    {
        // The three loads run one after another. The collections are only touched inside the
        // dispatcher block below because they are bound to the view.
        List<RelationFamilialeEntity> relations = await _repository.GetRelationsAsync(ClientId);
        List<MembreFamilleEntity> famille = await _repository.GetFamilleAsync(ClientId);
        _tousLesCandidats = await _repository.GetCandidatsAsync(ClientId);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Relations.Clear();
            foreach (RelationFamilialeEntity relation in relations)
            {
                Relations.Add(relation);
            }

            Famille.Clear();
            foreach (MembreFamilleEntity membre in famille)
            {
                Famille.Add(membre);
            }

            // Clearing both selections here refreshes PhraseAjout and the Add and Remove buttons,
            // so neither command points at an object from the previous load.
            CandidatChoisi = null;
            RelationChoisie = null;
            AppliquerFiltre();

            // Raised after Famille is filled, so the header shows the new count and total rather
            // than the old ones.
            RaisePropertyChanged(nameof(TotalFamille));
            RaisePropertyChanged(nameof(EnteteFamille));
        });
    }

    private async Task AjouterAsync()
    {
        CandidatRelationEntity candidat = CandidatChoisi;
        if (candidat == null)
        {
            return;
        }

        try
        {
            IsBusy = true;

            await _repository.AjouterAsync(ClientId, candidat.Id, LienChoisi);

            // Après l'enregistrement, la recherche est vidée et les listes rechargées,
            // ce qui retire toute sélection.
            Recherche = string.Empty;
            await RechargerAsync();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError($"La relation n'a pas pu être enregistrée : {ex.Message}", "Relation familiale");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SupprimerAsync()
    {
        RelationFamilialeEntity relation = RelationChoisie;
        if (relation == null)
        {
            return;
        }

        // Bridges the callback-style confirmation to an await. TrySetResult tolerates the callback
        // firing more than once.
        var tcs = new TaskCompletionSource<bool>();

        _dialogService.ShowConfirmation(
            $"Supprimer la relation « {relation.Description} » ?" +
            "\n\nAucun client n'est supprimé et aucun solde n'est modifié. " +
            "En revanche, si cette relation était le seul lien entre deux branches, " +
            "la famille sera scindée et le crédit famille recalculé de chaque côté.",
            "Supprimer la relation",
            r => tcs.TrySetResult(r.Result == ButtonResult.OK));

        // IsBusy is still false while the question is open, so it is only set once the user has
        // confirmed.
        bool confirmed = await tcs.Task;
        if (!confirmed)
        {
            return;
        }

        try
        {
            IsBusy = true;

            await _repository.SupprimerAsync(relation.Id);
            await RechargerAsync();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError($"La suppression a échoué : {ex.Message}", "Relation familiale");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Closing is refused while a save, delete or reload is in progress, so RechargerAsync never
    /// fills the lists of a dialog that is already closed.
    /// </summary>
    public bool CanCloseDialog() => !IsBusy;

    public void OnDialogClosed()
    {
    }

    public async void OnDialogOpened(IDialogParameters parameters)
    {
        // A missing or zero clientId stops before any load, so the lists stay empty and the header
        // shows the no-relation text.
        ClientId = parameters?.GetValue<int>("clientId") ?? 0;
        ClientNom = parameters?.GetValue<string>("clientNom") ?? string.Empty;

        if (ClientId == 0)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await RechargerAsync();
        }
        catch (Exception ex)
        {
            _dialogService.ShowError($"Les relations n'ont pas pu être chargées : {ex.Message}", "Relation familiale");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
