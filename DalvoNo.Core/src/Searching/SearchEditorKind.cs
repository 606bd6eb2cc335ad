/*
 * Kinds of search value editor: text, numeric, date, boolean and enum.
 */
namespace DalvoNo.Core.Searching;

public enum SearchEditorKind
{
    Text,
    Numeric,
    Date,
    Boolean,
    Enum
}
