using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Sorties.Instances
{
    public partial class InstancesJournalViewModel
    {
        /// <summary>Ligne du journal : l'instance sans ses lignes, chargées au dépliage.</summary>
        internal static readonly Expression<Func<SortieVenteChifaSet, IPKable<int>>> Projection = s => new SortieInstanceJournalEntity
        {
            Id = s.Id,
            ClientSetId = s.ClientSetId,
            Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
            NSS = s.ClientSet != null ? s.ClientSet.NSS : null,
            EntiteSociete = s.ClientSet != null ? s.ClientSet.CentrePayeur : null,
            Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : null,
            CreatedAt = s.CreatedAt,
            CreePar = s.CreatedByEmploye != null ? s.CreatedByEmploye.Nom + " " + s.CreatedByEmploye.Prenom : null,
            ModifieLe = s.LastModifiedAt,
            ModifiePar = s.LastModifiedByEmploye != null ? s.LastModifiedByEmploye.Nom + " " + s.LastModifiedByEmploye.Prenom : null,
            Date = s.Date,
            DatePrevueSignature = s.DatePrevueSignature,
            Observation = s.Observation,
            MotifsInstance = s.MotifsInstance,
            IsManqueCachetMedecin = s.IsManqueCachetMedecin,
            IsManqueCachetHopital = s.IsManqueCachetHopital,
            IsDepannage = s.IsDepannage,
            HasRature = s.HasRature,
            IsControleMedical = s.IsControleMedical,
            IsInstanceReglee = s.IsInstanceReglee,
            IsPartial = s.ReliquatDeSortieId != null,
            Total = s.TotalSortie,
            PartPatient = s.TotalTrAssure,
            Versement = s.Versement,
            NbProduits = s.LigneSortieSets.Count,
            NbBoites = s.LigneSortieSets.Sum(l => l.Qte),
            PremierProduit = s.LigneSortieSets.OrderBy(l => l.Id).Select(l => l.Produit).FirstOrDefault(),
        };

        /// <summary>Classe de style d'une ligne verrouillée.</summary>
        private const string EntreeVerrouillee = nameof(EntreeVerrouillee);

        /// <summary>Commandes de l'entête : la liste derrière <c>SecondaryCommands</c>.</summary>
        private List<ICommand> AppCommands => (List<ICommand>)SecondaryCommands;

        /// <summary>Facettes sur tous les appariés : la page charge toutes les instances retenues.</summary>
        private bool EnFacette { get => PageSize == 0; set => PageSize = value ? 0 : PageSize; }

        /// <summary>Passe sur les lignes chargées, avant l'affichage.</summary>
        private Func<IEnumerable<IPKable<int>>, IEnumerable<IPKable<int>>>? ApresAppariement { get; set; }

        /// <summary>Classe de style de chaque ligne (<see cref="SortieInstanceJournalEntity.Classe"/>).</summary>
        private Func<SortieInstanceJournalEntity, string?>? ClassePredicate { get; set; }

        private ObservableCollection<GroupDescription> GroupDescriptions => InstancesParClientViewSource.GroupDescriptions;
        private SortDescriptionCollection SortDescriptions => InstancesParClientViewSource.SortDescriptions;

        private object? _selectedItem;
        /// <summary>Ligne choisie dans la grille.</summary>
        public object? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        private string? _narrationStatut;
        /// <summary>Statut de l'instance choisie, dit comme à la saisie.</summary>
        public string? NarrationStatut
        {
            get => _narrationStatut;
            internal set => SetProperty(ref _narrationStatut, value);
        }

        protected override async Task LoadPagePKables<TResult>(Expression<Func<SortieVenteChifaSet, TResult>> selector, int pageIndex,
            Expression<Func<SortieVenteChifaSet, bool>> predicate, List<object> parameters = null, string searchOrder = "", params string[] includs)
        {
            await base.LoadPagePKables(selector, pageIndex, predicate, parameters, searchOrder, includs);
            var lignes = ApresAppariement?.Invoke(ProjectedEntities.ToList()) ?? ProjectedEntities;
            foreach (var e in lignes.OfType<SortieInstanceJournalEntity>())
                e.Classe = ClassePredicate?.Invoke(e);
        }

        /// <summary>Les lignes du journal sont des instances sans leurs lignes (<see cref="Projection"/>).</summary>
        private void LoadLigneListItems()
        {
            CurrentProjector = Projection;
            AppliquerFiltreSignature();
            RefreshOrder = "Date desc";
        }

        private InstancesJournalViewModel R => this;

        /// <summary>Appelle <paramref name="action"/> à chaque changement de la propriété nommée.</summary>
        private InstancesJournalViewModel S(Expression<Func<object, object?>> propriete, Action<object> action)
        {
            var nom = ((MemberExpression)propriete.Body).Member.Name;
            PropertyChanged += (_, e) => { if (e.PropertyName == nom) action(this); };
            return this;
        }

        /// <summary>Appelle <paramref name="action"/> à chaque changement de la liste affichée.</summary>
        private void SubscribeAction(Action<NotifyCollectionChangedAction> action)
            => ProjectedEntities.CollectionChanged += (_, e) => action(e.Action);

        private int? _idChoisi;

        /// <summary>Garde l'instance choisie d'un rechargement à l'autre de l'onglet.</summary>
        private void PersistTabState()
        {
            if (SelectedItem is SortieInstanceJournalEntity choisie && ProjectedEntities.Contains(choisie))
                _idChoisi = choisie.Id;
            else if (ProjectedEntities.OfType<SortieInstanceJournalEntity>().FirstOrDefault(e => e.Id == _idChoisi) is { } retrouvee)
                SelectedItem = retrouvee;
        }

        /// <summary>Relit l'instance en base ; la liste est rafraîchie quand son client ou sa session ont changé.</summary>
        private async Task SyncReferences(SortieVenteChifaSet s, Func<Task> refresh)
        {
            var enBase = await _sortieVenteChifaRepository.GetByIdAsync(s.Id);
            if (enBase is not null && (enBase.ClientSetId != s.ClientSetId || enBase.SessionSetId != s.SessionSetId))
                await refresh();
        }

        /// <summary>Produits de l'instance à garder au froid (DCI réfrigérée ou congelée).</summary>
        internal static async Task<List<string>> ProduitsAuFroidAsync(Func<DbContext> fabrique, int sortieId)
        {
            await using var db = fabrique();
            return await db.Set<LigneSortieChifaSet>()
                .Where(l => l.SortieId == sortieId && l.LigneEntreesSet.Produit is SPMedicament
                            && ((SPMedicament)l.LigneEntreesSet.Produit).DCI.Conservation != Conservation.TemperatureAmbiante)
                .Select(l => l.Produit).Distinct().ToListAsync();
        }

        /// <summary>Écran thermique de l'instance : ses produits qui vont au frigidaire.</summary>
        private async Task NavigateToInstanceThermique(SortieInstanceJournalEntity? instance)
        {
            if (instance is null) return;
            var froid = await ProduitsAuFroidAsync(_sortieVenteChifaRepository.DbContextFactory, instance.Id);
            _dialogService.ShowMessage(froid.Count == 0
                ? "Aucun produit de cette instance ne se garde au froid."
                : "Au frigidaire : " + string.Join(", ", froid), $"Thermique — {instance.ClientAffiche}");
        }

        /// <summary>Commande de l'entête qui relaie une commande avec la ligne passée par la vue.</summary>
        internal sealed class AppCommand(ICommand commande, string caption, string icon1Path) : ICommand
        {
            public string Caption => caption;
            public string ToolTip => caption;
            public string Icon1Path => icon1Path;
            /// <summary>Donné à la construction, pour mémoire : la vue passe la ligne choisie.</summary>
            public object? CommandParameter { get; init; }
            public event EventHandler? CanExecuteChanged
            {
                add => commande.CanExecuteChanged += value;
                remove => commande.CanExecuteChanged -= value;
            }
            public bool CanExecute(object? parameter) => commande.CanExecute(parameter);
            public void Execute(object? parameter) => commande.Execute(parameter);
        }

        private static class Commands
        {
            internal enum UpdateParameter { Unlock }
        }

        /// <summary>Convertisseur de valeur tiré d'une fonction.</summary>
        private sealed class ActionPropertyConverter<TValeur, TParametre, TResultat>(Func<TValeur, TParametre?, TResultat> conversion) : IValueConverter
        {
            public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => conversion((TValeur)value, parameter is TParametre p ? p : default);
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
