using System.Linq.Expressions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class SessionJournalViewModel
{
    /// <summary>Une ligne du journal par session : caisse, employé d'ouverture, durée et montants stockés (dont la part TPE).</summary>
    private static readonly Expression<Func<SessionSet, IPKable<int>>> Projecteur = s => new SessionJournalEntity
    {
        Id = s.Id,
        PosteSetId = s.PosteSetId,
        Poste = s.PosteSet.NomCaisse ?? s.PosteSet.NomPC,
        Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
        DateOuverture = s.DateOuverture,
        DateCloture = s.DateCloture,
        Duration = FormatDuration(s.DateOuverture, s.DateCloture),
        FondCaisse = s.FondCaisse,
        MontantTheorique = s.MontantTheorique,
        MontantCloture = s.MontantCloture,
        MontantDifference = s.MontantDifference,
        Observations = s.Observations,
        TotalTpe = s.MontantTheoriqueTPE,
        IsReouvrable = s.DateCloture != null,
    };
}
