/*
 * Contract for objects that raise RequestingInput to signal they need input.
 */
namespace DalvoNo.Core.Abstractions;

public interface IInputRequester
{
    event EventHandler RequestingInput;
}
