/*
 * Supplies two expression-tree selectors, one mapping T to IPKable and one mapping IPKable back to
 * T.
 */
using System.Linq.Expressions;

namespace DalvoNo.Core.Abstractions;

public interface IEntityIPKableMapper<T> where T : class, new()
{
    Expression<Func<T, IPKable>> TToIPkableSelector { get; }
    Expression<Func<IPKable, T>> IPKableToTSelector { get; }
}
