/*
 * Standard action kinds: Create, Read, Update, Delete, Print, Export and a Custom catch-all.
 */
namespace DalvoNo.Core.Security.Models;

public enum StandardAction
{
    Create,
    Read,
    Update,
    Delete,
    Print,
    Export,
    Custom
}
