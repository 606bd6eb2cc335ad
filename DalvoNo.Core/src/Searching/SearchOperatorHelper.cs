/*
 * Picks which search operators apply to a property from its CLR type, and turns an operator value
 * into display text taken from its Description attribute. Nullable types are unwrapped first, so
 * int? gets the same operators as int. Each call returns a new list, so callers can edit the
 * result without changing the shared static sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DalvoNo.Core.Searching;

public  static class SearchOperatorHelper
{
    /// <summary>
    /// These static sets are never handed out directly; GetApplicableOperators copies whichever one
    /// it picks.
    /// </summary>
    private static readonly List<SearchOperator> StringOperators = new()
    {
        SearchOperator.Equals,
        SearchOperator.NotEquals,
        SearchOperator.Contains,
        SearchOperator.StartsWith,
        SearchOperator.EndsWith,
        SearchOperator.IsNull,
        SearchOperator.IsNotNull
    };

    private static readonly List<SearchOperator> NumericOperators = new()
    {
        SearchOperator.Equals,
        SearchOperator.NotEquals,
        SearchOperator.GreaterThan,
        SearchOperator.GreaterThanOrEqual,
        SearchOperator.LessThan,
        SearchOperator.LessThanOrEqual,
        SearchOperator.IsNull,
        SearchOperator.IsNotNull
    };

    private static readonly List<SearchOperator> BooleanOperators = new()
    {
        SearchOperator.Equals,
        SearchOperator.NotEquals,
        SearchOperator.IsNull,
        SearchOperator.IsNotNull
    };

    private static readonly List<SearchOperator> GuidOperators = new()
    {
        SearchOperator.Equals,
        SearchOperator.NotEquals,
        SearchOperator.IsNull,
        SearchOperator.IsNotNull
    };

    private static readonly List<SearchOperator> EnumOperators = new()
    {
        SearchOperator.Equals,
        SearchOperator.NotEquals,
        SearchOperator.IsNull,
        SearchOperator.IsNotNull
    };

    /// <summary>
    /// Used only when the path ends at a collection, where Contains is the only operator offered.
    /// </summary>
    private static readonly List<SearchOperator> ManyToManyOperators = new()
    {
        SearchOperator.Contains,
    };


    /// <summary>
    /// The checks run in a fixed order: a null type comes first, then the collection flag, then the
    /// type itself. So typeof(int?) with isCollectionPathEnd true yields only Contains.
    /// </summary>
    public static List<SearchOperator> GetApplicableOperators(Type propertyType, bool isCollectionPathEnd = false)
    {
        if (propertyType == null)
        {
            // With no type known, every SearchOperator member is offered, in declaration order.
            return new List<SearchOperator>(Enum.GetValues(typeof(SearchOperator)).Cast<SearchOperator>());
        }

        if (isCollectionPathEnd)
        {
            return new List<SearchOperator>(ManyToManyOperators);
        }

        // For example, typeof(DateTime?) becomes DateTime here and then matches the numeric set
        // below.
        var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        if (underlyingType == typeof(string))
        {
            return new List<SearchOperator>(StringOperators);
        }

        // Dates, times and durations are grouped with numbers so that greater and less comparisons
        // are offered for them, which strings do not get.
        if (underlyingType == typeof(DateTime) || underlyingType == typeof(DateTimeOffset) ||
            underlyingType == typeof(DateOnly) || underlyingType == typeof(TimeOnly) ||
            underlyingType == typeof(TimeSpan) || underlyingType == typeof(decimal) ||
            underlyingType == typeof(double) || underlyingType == typeof(float) ||
            underlyingType == typeof(int) || underlyingType == typeof(uint) ||
            underlyingType == typeof(long) || underlyingType == typeof(ulong) ||
            underlyingType == typeof(short) || underlyingType == typeof(ushort) ||
            underlyingType == typeof(byte) || underlyingType == typeof(sbyte))
        {
            return new List<SearchOperator>(NumericOperators);
        }

        if (underlyingType == typeof(bool))
        {
            return new List<SearchOperator>(BooleanOperators);
        }

        if (underlyingType == typeof(Guid))
        {
            return new List<SearchOperator>(GuidOperators);
        }

        // IsEnum is tested on the unwrapped type, so a nullable enum also matches here.
        if (underlyingType.IsEnum)
        {
            return new List<SearchOperator>(EnumOperators);
        }

        // Any other type, such as a class, gets only the IsNull and IsNotNull operators, filtered
        // out of the enum set.
        return new List<SearchOperator>(EnumOperators
            .Where(a => a is SearchOperator.IsNull or SearchOperator.IsNotNull).ToList());
    }

    public static string GetDescription(SearchOperator value)
    {
        // The field is looked up by member name. A value that is not a defined member, such as
        // (SearchOperator)99, turns into digit text, no field is found, and that text is returned.
        var fieldInfo = typeof(SearchOperator).GetField(value.ToString());
        if (fieldInfo == null) return value.ToString();

        var attribute =
            Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute)) as DescriptionAttribute;
        // A member with no Description attribute falls back to its name.
        return attribute?.Description ?? value.ToString();
    }
}
