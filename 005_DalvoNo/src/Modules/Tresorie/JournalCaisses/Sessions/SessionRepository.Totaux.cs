using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class SessionRepository
{
    public async Task<(decimal CompteEspece, decimal CompteBanque, decimal AutresReglements)> GetTotaux(int sessionId)
    {
        var context = _dbContextFactory();
        // The totals cover every session of the same station, not only the given one, because the
        // query goes through PosteSet.SessionsSet.
        var operations = await context.Set<SessionSet>()
            .Where(s => s.Id == sessionId)
            .SelectMany(s => s.PosteSet.SessionsSet)
            .SelectMany(s => s.OperationCaisseSet)
            .Select(o => new
            {
                o.Type,
                o.ReglementSet.TypeReglement,
                o.Montant,
                o.CommissionMontant,
                Nature = (NatureMouvementCaisse?)o.NatureMouvement
            })
            .ToListAsync();

        // Cash is all entries minus all exits, whatever the payment type. This includes transfers,
        // which are also counted in the bank total.
        var compteEspece = operations.Where(o => o.Type == TypeOperationCaisse.Entree).Sum(o => o.Montant)
                         - operations.Where(o => o.Type == TypeOperationCaisse.Sortie).Sum(o => o.Montant);

        var compteBanque = operations.Where(o => o.TypeReglement == TypeReglement.Virement && o.Type == TypeOperationCaisse.Entree).Sum(o => o.Montant)
                         - operations.Where(o => o.TypeReglement == TypeReglement.Virement && o.Type == TypeOperationCaisse.Sortie).Sum(o => o.Montant);

        // Only the commission amount of bank deposits and safe or other-bank transfers is summed
        // here.
        var autresReglements = operations
            .Where(o => o.Nature == NatureMouvementCaisse.DepotBanque
                     || o.Nature == NatureMouvementCaisse.TransfertCoffre
                     || o.Nature == NatureMouvementCaisse.TransfertAutreBanque)
            .Sum(o => o.CommissionMontant);

        return (compteEspece, compteBanque, autresReglements);
    }
}
