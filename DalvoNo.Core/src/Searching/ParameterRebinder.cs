/*
 * Copies an expression tree, replacing every reference to one parameter instance, matched by
 * reference rather than name, with another parameter.
 */
using System.Linq.Expressions;

namespace DalvoNo.Core.Searching;
internal class ParameterRebinder : ExpressionVisitor
{

	private readonly ParameterExpression map;
	private readonly ParameterExpression rebind;

	public ParameterRebinder(ParameterExpression map,
		ParameterExpression rebind) => (this.map, this.rebind) = (map, rebind);

	protected override Expression? VisitParameter(ParameterExpression node)
	{
		return node == map ? rebind : base.VisitParameter(node);
	}
}
