using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Core;

namespace DalvoNo.Core.Pagination;

public static class PaginationExtensions
{
    /// <summary>
    /// Returns one page sorted by the definition. Without ReferenceItem it pages by PageIndex,
    /// which is 1-based: index 3 with size 20 skips 40 rows. With ReferenceItem it returns the rows
    /// that sort after that item and ignores PageIndex.
    /// </summary>
    public static async Task<PagedResult<T>> ToPageAsync<T>(
        this IQueryable<T> baseQuery,
        KeysetPaginationDefinition<T> definition,
        PagedRequest<T> request) where T : class, IPKable
    {
        // 1. TOTAL COUNT (Exécuté sur la base pour le calcul de pagination)
        if (request.Predicate != null)
            baseQuery = baseQuery.Where(request.Predicate);

        // The count is taken after the filter but before any cursor, so TotalCount covers the
        // whole filtered set, not only what remains after ReferenceItem.
        int totalCount = await baseQuery.CountAsync();

        // 2. TRI DYNAMIQUE
        var sortedQuery = ApplySorting(baseQuery, definition);

        // 3. CHARGEMENT DES DONNÉES
        // Si on a un élément de référence, on cherche les items "suivants" dans la requête TRIÉE
        if (request.ReferenceItem is not null)
        {
            // The reference item's sort values are embedded as constants, so only those values
            // matter, not whether the row still exists.
            var keysetPredicate = BuildKeysetPredicate(definition, request.ReferenceItem);
            var pageItems = await sortedQuery
                .Where(keysetPredicate)
                .Take(request.PageSize)
                .ToListAsync();

            // HasMore only says that the page came back full.
            return new PagedResult<T> 
            { 
                Items = pageItems, 
                TotalCount = totalCount, 
                HasMore = pageItems.Count == request.PageSize 
            };
        }
        // Premier chargement : on prend les N premiers de la requête TRIÉE
        else
        {
            // Étape 1 : Récupérer uniquement les IDs triés
            var ids = await sortedQuery
                .Select(x => x.Id)
                .Skip((request.PageIndex - 1) * request.PageSize)
                .Take(request.PageSize)
                .ToListAsync();

            // On an empty page HasMore keeps its default of false.
            if (!ids.Any())
                return new PagedResult<T> { TotalCount = totalCount };

            // Étape 2 : Charger les entités avec AsNoTracking (beaucoup moins de RAM consommée)
            // Elles devront ensuite être attachées dans le Repository si on veut les modifier.
            var items = await baseQuery
                .AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .ToListAsync();

            // The Contains query guarantees no order, so the page is sorted again in memory by the
            // same definition.
            items = ApplyMemorySort(items, definition);

            return new PagedResult<T> { Items = items, TotalCount = totalCount, HasMore = items.Count == request.PageSize };
        }

        
    }

    // Applique le tri sur base de données (Keyset SQL)
    private static IQueryable<T> ApplySorting<T>(IQueryable<T> query, KeysetPaginationDefinition<T> def)
    {
        IOrderedQueryable<T>? orderedQuery = null;
        foreach (var sort in def.SortProperties)
        {
            // The first key opens with OrderBy and every later key chains with ThenBy, so the list
            // order is the sort priority.
            string methodName = orderedQuery == null 
                ? (sort.IsAscending ? "OrderBy" : "OrderByDescending") 
                : (sort.IsAscending ? "ThenBy" : "ThenByDescending");

            // Queryable is called through an expression because each key type is only known at
            // runtime, from ReturnType.
            var methodCall = Expression.Call(
                typeof(Queryable), 
                methodName, 
                new Type[] { typeof(T), sort.PropertySelector.ReturnType },
                [orderedQuery?.Expression ?? query.Expression, sort.PropertySelector]);

            orderedQuery = (IOrderedQueryable<T>)query.Provider.CreateQuery<T>(methodCall);
        }
        // With no sort properties the query is returned unordered.
        return orderedQuery ?? query;
    }

    private static List<T> ApplyMemorySort<T>(List<T> items, KeysetPaginationDefinition<T> def)
    {
        // When items exist there must be at least one sort property, because First throws
        // otherwise.
        if (!items.Any()) return items;

        // On utilise le premier tri comme base
        var firstSort = def.SortProperties.First();
        // Selectors are compiled once per sort, not once per item. Keys are boxed to object, so
        // ordering uses the default comparer of their runtime type.
        var compiled = firstSort.PropertySelector.Compile();

        IOrderedEnumerable<T> ordered = firstSort.IsAscending
            ? items.OrderBy(x => compiled.DynamicInvoke(x))
            : items.OrderByDescending(x => compiled.DynamicInvoke(x));

        // On enchaîne les tris restants (ThenBy)
        foreach (var sort in def.SortProperties.Skip(1))
        {
            var propCompiled = sort.PropertySelector.Compile();
            ordered = sort.IsAscending
                ? ordered.ThenBy(x => propCompiled.DynamicInvoke(x))
                : ordered.ThenByDescending(x => propCompiled.DynamicInvoke(x));
        }

        return ordered.ToList();
    }

    // Construit le filtrage curseur pour N colonnes selon le tri
    private static Expression<Func<T, bool>> BuildKeysetPredicate<T>(KeysetPaginationDefinition<T> definition, T lastItem)
    {
        var param = Expression.Parameter(typeof(T), "x");
        Expression? body = null;

        // For sorts (A asc, B desc) and reference (a0, b0) this builds A > a0 OR (A == a0 AND B <
        // b0). A row equal to the reference on every column matches no branch and is left out.
        for (int i = 0; i < definition.SortProperties.Count; i++)
        {
            var currentProp = definition.SortProperties[i];
            
            // x.Prop
            var currentVal = Expression.Invoke(currentProp.PropertySelector, param);
            var constantVal = Expression.Constant(currentProp.PropertySelector.Compile().DynamicInvoke(lastItem), currentVal.Type);

            // x.Prop > val (ou <)
            Expression condition;
            if (Nullable.GetUnderlyingType(currentVal.Type) != null)
            {
                // Nullable value types have no CompareTo; lifted operators are used instead.
                condition = currentProp.IsAscending
                    ? Expression.GreaterThan(currentVal, constantVal)
                    : Expression.LessThan(currentVal, constantVal);
            }
            else
            {
                var compareTo = currentVal.Type.GetMethod("CompareTo", [currentVal.Type])!;
                var compareCall = Expression.Call(currentVal, compareTo, constantVal);
                condition = currentProp.IsAscending 
                    ? Expression.GreaterThan(compareCall, Expression.Constant(0)) 
                    : Expression.LessThan(compareCall, Expression.Constant(0));
            }

            // Composite AND avec les précédents pour l'égalité
            for (int j = 0; j < i; j++)
            {
                var prevProp = definition.SortProperties[j];
                var prevVal = Expression.Invoke(prevProp.PropertySelector, param);
                var prevConstant = Expression.Constant(prevProp.PropertySelector.Compile().DynamicInvoke(lastItem), prevVal.Type);
                
                condition = Expression.AndAlso(Expression.Equal(prevVal, prevConstant), condition);
            }

            body = body == null ? condition : Expression.OrElse(body, condition);
        }

        return Expression.Lambda<Func<T, bool>>(body!, param);
    }
}
