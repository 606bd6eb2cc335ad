/*
 * Describes a search view model: input text, a return command and scanning state.
 */
using System.Windows.Input;

namespace DalvoNo.Core.Abstractions;

public interface IMultiLevelSearchViewModel
{

    public string Input { get; set; }

    public ICommand ReturnCMD { get; set; }

    public bool IsScanning { get; set; }

    /// <summary>
    /// Default method that empties Input through the implementing class's setter.
    /// </summary>
    public void Clear()
    {
        Input = string.Empty;
    }
}
