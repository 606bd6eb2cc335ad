using System.Linq.Expressions;

namespace DalvoNo.Core.Pagination;

/// <summary>
/// Page demandée : filtre éventuel, taille de page, et soit le numéro de page (à partir de 1),
/// soit la dernière ligne déjà reçue (<see cref="ReferenceItem"/>, pagination par curseur).
/// </summary>
public class PagedRequest<T>
{
    public Expression<Func<T, bool>>? Predicate { get; set; }
    public int PageSize { get; set; } = 30;
    public int PageIndex { get; set; } = 1;
    public T? ReferenceItem { get; set; }
}

/// <summary>Lignes d'une page, nombre total de lignes du filtre, et s'il en reste après.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}
