/*
 * And/Or combinator with fixed numeric values, where And is 0 and therefore the default.
 */
namespace DalvoNo.Core.Searching;

public enum LogicalOperator
{
    And = 0,
    Or = 1
}
