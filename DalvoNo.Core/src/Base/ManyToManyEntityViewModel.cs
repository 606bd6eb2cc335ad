using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Prism.Events;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;

namespace DalvoNo.Core.Base;

/// <summary>
/// Écran d'une entité <typeparamref name="T1"/> liée à des <typeparamref name="T2"/> par la
/// table de jointure <typeparamref name="TJoin"/>. Les lignes de jointure de la fiche ouverte
/// sont dans <see cref="T2s"/> ; celles à supprimer à la validation dans <see cref="TempRemoved"/>.
/// Les clés de la jointure vers T1 et T2 sont lues dans le modèle EF.
/// </summary>
public class ManyToManyEntityViewModel<T1, TKey, T2, TJoin> : EntityViewModel<T1, TKey>
    where T1 : BindableBase, IPKable<TKey>, new()
    where TKey : IEquatable<TKey>
    where T2 : class
    where TJoin : class
{
    private readonly IReadOnlyList<IManagementAction<T1>> _actions;
    private readonly IReadOnlyList<IEventSubscription> _subscriptions;
    private readonly string[] _includes;
    private readonly string[] _includesJointure;
    private List<TJoin> _jointureLue = new();

    public ManyToManyEntityViewModel(IEnumerable<IManagementAction<T1>> actions,
        IEnumerable<IEventSubscription> subscriptions, Repository<T1, TKey> repository,
        string[] includes, string[] includesJointure, Searching.SearchViewModel<T1>? searchViewModel = null)
        : base(repository, e => e.Id, searchViewModel: searchViewModel)
    {
        _actions = actions?.ToList() ?? new List<IManagementAction<T1>>();
        _subscriptions = subscriptions?.ToList() ?? new List<IEventSubscription>();
        _includes = includes ?? [];
        _includesJointure = includesJointure ?? [];
    }

    /// <summary>Lignes de jointure de la fiche en cours.</summary>
    public ObservableCollection<TJoin> T2s { get; } = new();

    /// <summary>Lignes de jointure déjà en base, retirées de la fiche : supprimées à la validation.</summary>
    public ObservableCollection<TJoin> TempRemoved { get; } = new();

    protected override async Task UpdateAction(IPKable<TKey> projectedEntity)
    {
        await base.UpdateAction(projectedEntity);
        _jointureLue = Entity == null ? new List<TJoin>() : await LireJointureAsync(Entity.Id);
        OnAfterUpdateCompleted();
    }

    /// <summary>Fiche chargée : ses lignes de jointure sont posées dans <see cref="T2s"/>.</summary>
    protected virtual void OnAfterUpdateCompleted()
    {
        T2s.Clear();
        TempRemoved.Clear();
        foreach (var j in _jointureLue)
            T2s.Add(j);
    }

    protected override async Task<T1> ValiderNouveau(T1 entity, string[] unchangedProps)
    {
        var added = await base.ValiderNouveau(entity, unchangedProps);
        if (added != null)
            await EnregistrerJointureAsync(added.Id);
        return added;
    }

    protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
    {
        var entite = Entity;
        var nouveau = entite != null && EqualityComparer<TKey>.Default.Equals(entite.Id, default);
        await base.ValiderIPKableAction(unchangedProps);
        // Une nouvelle fiche a enregistré sa jointure dans ValiderNouveau.
        if (entite != null && !nouveau && (ValidationResult?.IsValid ?? true))
            await EnregistrerJointureAsync(entite.Id);
    }

    private static IForeignKey? CleVers(DbContext ctx, Type principal) =>
        ctx.Model.FindEntityType(typeof(TJoin))?.GetForeignKeys()
            .FirstOrDefault(fk => fk.PrincipalEntityType.ClrType == principal);

    private async Task<List<TJoin>> LireJointureAsync(TKey id)
    {
        using var ctx = _repository.BeginTransaction();
        var fk = CleVers(ctx, typeof(T1));
        if (fk == null) return new List<TJoin>();

        var j = Expression.Parameter(typeof(TJoin), "j");
        var cle = Expression.Call(typeof(EF), nameof(EF.Property), [typeof(TKey)], j,
            Expression.Constant(fk.Properties[0].Name));
        var filtre = Expression.Lambda<Func<TJoin, bool>>(
            Expression.Equal(cle, Expression.Constant(id, typeof(TKey))), j);

        IQueryable<TJoin> requete = ctx.Set<TJoin>().AsNoTracking().Where(filtre);
        if (CleVers(ctx, typeof(T2))?.DependentToPrincipal is { } versT2)
            requete = requete.Include(versT2.Name);
        foreach (var inclus in _includesJointure)
            requete = requete.Include(inclus);
        return await requete.ToListAsync();
    }

    /// <summary>
    /// Supprime les lignes de <see cref="TempRemoved"/>, puis ajoute ou met à jour celles de
    /// <see cref="T2s"/> rattachées à la fiche <paramref name="id"/>.
    /// </summary>
    private async Task EnregistrerJointureAsync(TKey id)
    {
        if (T2s.Count == 0 && TempRemoved.Count == 0) return;

        using var ctx = _repository.BeginTransaction();
        var fk = CleVers(ctx, typeof(T1));
        if (fk?.Properties[0].PropertyInfo is not { } versT1) return;

        foreach (var r in TempRemoved)
            ctx.Entry(r).State = EntityState.Deleted;
        foreach (var ligne in T2s)
        {
            versT1.SetValue(ligne, id);
            var entree = ctx.Entry(ligne);
            entree.State = entree.IsKeySet ? EntityState.Modified : EntityState.Added;
        }
        await ctx.SaveChangesAsync();
        _repository.CommitTransaction(ctx);
        TempRemoved.Clear();
    }
}

/// <summary>Écran plusieurs-à-plusieurs d'une entité à clé entière.</summary>
public class ManyToManyEntityViewModel<T1, T2, TJoin>(IEnumerable<IManagementAction<T1>> actions,
    IEnumerable<IEventSubscription> subscriptions, Repository<T1> repository,
    string[] includes, string[] includesJointure, Searching.SearchViewModel<T1>? searchViewModel = null)
    : ManyToManyEntityViewModel<T1, int, T2, TJoin>(actions, subscriptions, repository, includes, includesJointure, searchViewModel)
    where T1 : BindableBase, IPKable<int>, new()
    where T2 : class
    where TJoin : class;
