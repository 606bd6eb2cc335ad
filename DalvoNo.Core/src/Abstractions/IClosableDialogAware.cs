/*
 * Extends Prism's IDialogAware contract by also exposing CloseCommand as an ICommand.
 */
using Prism.Services.Dialogs;
using System.Windows.Input;

namespace DalvoNo.Core.Abstractions;

public interface IClosableDialogAware : IDialogAware
{
    ICommand CloseCommand { get; }
}
