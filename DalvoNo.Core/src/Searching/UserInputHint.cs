/*
 * Hints for the kind of user input expected, with Default as the zero value.
 */
namespace DalvoNo.Core.Searching;

public enum UserInputHint
{
    Default,         
    FreeText,        
    NumericOnly,     
    DateSelection,   
    BooleanToggle,   
    FromSuggestedList
}
