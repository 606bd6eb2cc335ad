/*
 * Four states for an entity view model, with None as the default value.
 */
namespace DalvoNo.Core.Base;

public enum EntityViewModelState
{
    None,
    New,
    Update,
    Display
}
