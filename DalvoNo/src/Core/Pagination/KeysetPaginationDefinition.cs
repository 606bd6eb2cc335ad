/*
 * Records sort keys in call order with their direction; the first call sets the primary key and
 * later calls break ties, both for ordering queries and for building keyset cursors.
 */
using System.Linq.Expressions;

namespace DalvoNo.Core.Pagination;

public class KeysetPaginationDefinition<T>
{
    internal List<SortProperty<T>> SortProperties { get; } = [];

    public KeysetPaginationDefinition<T> Ascending<TKey>(Expression<Func<T, TKey>> prop)
    {
        SortProperties.Add(new SortProperty<T>(prop, true));
        return this;
    }

    public KeysetPaginationDefinition<T> Descending<TKey>(Expression<Func<T, TKey>> prop)
    {
        SortProperties.Add(new SortProperty<T>(prop, false));
        return this;
    }
}

/// <summary>
/// The selector is kept as an untyped LambdaExpression so keys of different TKey types fit in one
/// list.
/// </summary>
internal class SortProperty<T>(LambdaExpression selector, bool isAscending)
{
    public LambdaExpression PropertySelector { get; } = selector;
    public bool IsAscending { get; } = isAscending;
}
