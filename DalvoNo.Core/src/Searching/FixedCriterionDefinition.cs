namespace DalvoNo.Core.Searching;

/// <summary>
/// Defines an entity's property's initial value and comparison to join with the next entity property
/// </summary>
public class FixedCriterionDefinition
{
    /// <summary>
    /// When provided, adds an OrElse expression to primary criterion against a list of Entity property path strings
    /// </summary>
    public string[]? OrAlsoPropertyPaths { get; set; }
    /// <summary>
    /// Entity's Property Path, nested relationship is similiar to OrderBy names, where invdividual properties are seperated by periods '.' i.e. Item.Status = Primary; Item.Note.Code = QA; Item.Note.Code = M; 
    /// </summary>
    public string PropertyPath { get; set; }
    /// <summary>
    /// See <see cref="LogicalOperator"/>
    /// </summary>
    public LogicalOperator LogicalOperatorToNext { get; set; }
    /// <summary>
    /// Initial comparison operator - See <see cref="SearchOperator"/>
    /// </summary>
    public SearchOperator InitialOperator { get; set; }
    /// <summary>
    /// Initial Criterion value
    /// </summary>
    public object? InitialValue { get; set; }
    /// <summary>
    /// Indicates whether pre-set operator should be changed on a per-row basis...
    /// </summary>
    public bool IsOperatorFixed { get; set; }
    /// <summary>
    /// Indicates whether pre-set/initial-value should be changed on a per-row basis...
    /// </summary>
    public bool IsValueFixed { get; set; }

    /// <summary>
    /// The path is required; all other settings are optional and default to the enum's zero value
    /// or false.
    /// </summary>
    public FixedCriterionDefinition(string propertyPath)
    {
        PropertyPath = propertyPath;
    }
}
