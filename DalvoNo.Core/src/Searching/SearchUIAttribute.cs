/*
 * Attribute for a single property that holds search UI settings: a display name, an input hint,
 * length limits, a regex pattern, and a type and method name for suggested values.
 */
using System;

namespace DalvoNo.Core.Searching;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class SearchUIAttribute : Attribute
{
    /// <summary>
    /// Both lengths stay -1 unless they are set where the attribute is applied.
    /// </summary>
    private int maxLength = -1;
    private int minLength = -1;

    public SearchUIAttribute(string displayName = null)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; set; }
    public UserInputHint InputHint { get; set; }

    public int MaxLength
    {
        get => maxLength;
        set => maxLength = value;
    }

    public int MinLength
    {
        get => minLength;
        set => minLength = value;
    }

    public string RegexPattern { get; set; }

    public string SuggestedValuesProviderMethod { get; set; }

    public Type SuggestedValuesProviderType { get; set; }
}
