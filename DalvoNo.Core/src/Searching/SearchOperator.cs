/*
 * Search comparison operators with fixed numeric values from 0 to 10. Each carries a short symbol
 * in a Description attribute, such as "≥" for GreaterThanOrEqual.
 */
using System.ComponentModel;

namespace DalvoNo.Core.Searching;

public enum SearchOperator
{
    [Description("=")] Equals = 0,
    [Description("≠")] NotEquals = 1,
    [Description("⊃")] Contains = 2,
    [Description("˄")] StartsWith = 3,
    [Description("↤")] EndsWith = 4,
    [Description(">")] GreaterThan = 5,
    [Description("≥")] GreaterThanOrEqual = 6,
    [Description("<")] LessThan = 7,
    [Description("≤")] LessThanOrEqual = 8,
    [Description("∅")] IsNull = 9,
    [Description("¬∅")] IsNotNull = 10
}
