using System.Diagnostics.CodeAnalysis;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Defines the "fixed" portion of the predicate criterion for a specific Entity <typeparamref name="TModel"/>
/// </summary>
/// <typeparam name="TModel">Entity or model type, whatever it may be called in any implementation</typeparam>
[SuppressMessage("ReSharper", "UnusedTypeParameter")]
public abstract class FixedCriterionDefinitionsFactory<TModel>
    where TModel : class
{
    /// <summary>
    /// Factory to return the default <see cref="FixedCriterionDefinition"/>s
    /// </summary>
    /// <returns>new list of <see cref="FixedCriterionDefinition"/>s</returns>
    public abstract List<FixedCriterionDefinition> GetFixedCriterionDefinitions();
}
