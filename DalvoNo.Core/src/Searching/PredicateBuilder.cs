/*
 * Builds and combines boolean lambda expressions over one element type, so filters can be
 * assembled piece by piece while staying expression trees.
 */
using System.Linq.Expressions;

namespace DalvoNo.Core.Searching;
public static class PredicateBuilder
{
	/// <summary>
	/// Constant seeds for folding a sequence of conditions with AndAlso or OrElse.
	/// </summary>
	public static Expression<Func<T, bool>> True<T>()
	{ return f => true; }

	public static Expression<Func<T, bool>> False<T>()
	{ return f => false; }

	public static Expression<Func<T, bool>> OrElse<T>(
		this Expression<Func<T, bool>> expr1,
		Expression<Func<T, bool>> expr2)
	{
		return expr1.Expand(expr2, Expression.OrElse);
	}

	public static Expression<Func<T, bool>> AndAlso<T>(
		this Expression<Func<T, bool>> expr1,
		Expression<Func<T, bool>> expr2)
	{
		return expr1.Expand(expr2, Expression.AndAlso);
	}

	// Combines the first expression with the second using the specified merge function.
	static Expression<T> Expand<T>(this Expression<T> first, Expression<T> second,
		Func<Expression, Expression, Expression> merge)
	{
		if (first == null || ((((first?.Body as ConstantExpression)?.Value as bool?) == true) && (merge.Method.Name == nameof(OrElse))))
			return second;
		if (second == null || ((((second?.Body as ConstantExpression)?.Value as bool?) == true) && (merge.Method.Name == nameof(OrElse))))
			return first;
		if ((((first?.Body as ConstantExpression)?.Value as bool?) == false) && (merge.Method.Name == nameof(AndAlso)))
			return second;
		if ((((second?.Body as ConstantExpression)?.Value as bool?) == false) && (merge.Method.Name == nameof(AndAlso)))
			return first;

		// Rebinds the second lambda's parameter to the first's, so the merged body uses one
		// parameter: x => x.A > 1 and y => y.B == 2 under AndAlso give x => x.A > 1 && x.B == 2.
		var secondBody = new ParameterRebinder(second.Parameters[0], first.Parameters[0]).Visit(second.Body);

		return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
	}
}
