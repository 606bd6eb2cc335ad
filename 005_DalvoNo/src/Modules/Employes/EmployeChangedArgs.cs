using Prism.Events;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes;

internal class EmployeChangedArgs
{
    public EmployeSet Employe { get; }
    /// <summary>
    /// Defaults to true when the constructor is called without the second argument.
    /// </summary>
    public bool CancelEditors { get; }

    public EmployeChangedArgs(EmployeSet employe, bool cancelEditors = true)
    {
        Employe = employe;
        CancelEditors = cancelEditors;
    }
}

/// <summary>
/// Prism event carrying the changed employee to subscribers across views.
/// </summary>
internal class EmployeChangedPubSubEvent : PubSubEvent<EmployeChangedArgs>
{
}
