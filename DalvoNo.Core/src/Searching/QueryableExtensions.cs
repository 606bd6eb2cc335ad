using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// Extension methods for IQueryable&lt;T&gt; to enable deep property searching
    /// via dot-separated paths, including transparent collection traversal.
    /// </summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Filters an IQueryable&lt;TEntity&gt; by traversing a dot-separated property path,
        /// transparently expanding any List&lt;T&gt; or collection navigation properties along the way
        /// via .Any() semantics.
        /// </summary>
        public static IQueryable<TEntity> WhereDeep<TEntity>(
            this IQueryable<TEntity> source,
            string propertyPath,
            SearchOperator searchOperator,
            object value)
            where TEntity : class
        {
            // Checked before the expression is built, so a null source never reaches the predicate
            // builder.
            if (source is null)
                throw new ArgumentNullException(nameof(source));

            // Whitespace-only paths are rejected as well, since an empty path has no property to
            // resolve.
            if (string.IsNullOrWhiteSpace(propertyPath))
                throw new ArgumentNullException(nameof(propertyPath));

            // The whole path, including any collection steps that become Any() calls, is turned
            // into one predicate. The query provider can then translate it to SQL instead of
            // filtering in memory.
            var expression = ExpressionBuilder.BuildPredicate<TEntity>(propertyPath, searchOperator,
                value);

            // Where is only composed onto the query, so nothing runs until the caller enumerates
            // or materializes it.
            return source.Where(expression);
        }
        
        /// <summary>
        /// Filters and projects an IQueryable&lt;TEntity&gt; in a single call.
        /// The projection is applied on the server side inside the SELECT clause
        /// instead of being applied in memory after materializing the full entity.
        /// </summary>
        /// <typeparam name="TEntity">The EF Core entity type to query from (e.g., Doctor).</typeparam>
        /// <typeparam name="TResult">The type of each projected result item.</typeparam>
        /// <param name="source">The base query to filter.</param>
        /// <param name="propertyPath">Dot-separated path to the property being searched.</param>
        /// <param name="searchOperator">The comparison operator to apply.</param>
        /// <param name="value">The value to compare against.</param>
        /// <param name="selector">
        /// Expression defining the projection, e.g. x => new { x.FirstName, x.LastName }
        /// or a view model projection such as x => new DoctorSummary { ... }.
        /// </param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>A projected list of TResult objects.</returns>
        public static Task<List<TResult>> SearchAsync<TEntity, TResult>(
            this IQueryable<TEntity> source,
            string propertyPath,
            SearchOperator searchOperator,
            object value,
            Expression<Func<TEntity, TResult>> selector,
            CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // The selector is checked first, so a null projection fails before any predicate is
            // built. Path and source checks still happen inside WhereDeep.
            if (selector is null)
                throw new ArgumentNullException(nameof(selector));

            // The selector is applied after the filter and before ToListAsync. This lets EF Core
            // put the projection in the SELECT clause, so only the projected columns are read.
            return source.WhereDeep(propertyPath, searchOperator, value)
                .Select(selector)
                .ToListAsync(cancellationToken);
        }
        
        /// <summary>
        /// Filters an IQueryable&lt;TEntity&gt; by the given property path and materializes the result.
        /// </summary>
        /// <typeparam name="TEntity">The EF Core entity type to query from (e.g., Doctor).</typeparam>
        /// <returns>An asynchronously materialized list of the matching entities.</returns>
        public static Task<List<TEntity>> SearchAsync<TEntity>(
            this IQueryable<TEntity> source,
            string propertyPath,
            SearchOperator searchOperator,
            object value,
            CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // Runs the same filter as the projecting overload but returns whole entities, with
            // every mapped column read for each match.
            return source.WhereDeep(propertyPath, searchOperator, value)
                .ToListAsync(cancellationToken);
        }

    }
}
