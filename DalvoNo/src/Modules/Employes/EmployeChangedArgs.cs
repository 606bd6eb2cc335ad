using Prism.Events;
using DalvoNo.Core.Security.Services;
using DalvoNo.Infrastructure;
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
    /// <summary>
    /// Abonnement de l'application (App.OnInitialized) : <paramref name="suivre"/> reçoit chaque employé publié, et
    /// l'employé connecté par son PIN devient l'utilisateur du service de sécurité, avec les droits de son rôle
    /// (la session administrateur, publiée avec null, est posée par PinViewModel lui-même).
    /// </summary>
    public static void AbonnerSession(IEventAggregator ea, ISecurityService securite, Action<EmployeSet> suivre) =>
        ea.GetEvent<EmployeChangedPubSubEvent>().Subscribe(args =>
        {
            suivre(args.Employe);
            if (args.Employe != null)
                TacheDetachee.Lancer(() => securite.SetUserAsync(args.Employe.Id, $"{args.Employe.Prenom} {args.Employe.Nom}".Trim()), "droits de l'employé");
        }, true);
}
