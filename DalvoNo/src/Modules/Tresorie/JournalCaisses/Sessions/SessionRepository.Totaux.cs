using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class SessionRepository
{
    /// <summary>
    /// Totaux d'une session pour le journal : entrées, sorties, et part TPE des entrées
    /// (SessionJournalEntity.TotalEntrees / TotalSorties / TotalTpe).
    /// </summary>
    public async Task<(decimal TotalEntrees, decimal TotalSorties, decimal TotalTpe)> GetTotaux(int sessionId)
    {
        await using var context = _dbContextFactory();
        var operations = await context.Set<OperationCaisseSet>()
            .Where(OperationCaisseCash.PourSession(sessionId))
            .Select(o => new
            {
                Type = o.TypeOperationCaisse,
                o.Montant,
                o.MontantTPE,
            })
            .ToListAsync();

        var totalEntrees = operations.Where(o => o.Type == TypeOperationCaisse.Entree).Sum(o => o.Montant);
        var totalSorties = operations.Where(o => o.Type == TypeOperationCaisse.Sortie).Sum(o => o.Montant);
        var totalTpe = operations.Where(o => o.Type == TypeOperationCaisse.Entree).Sum(o => o.MontantTPE);

        return (totalEntrees, totalSorties, totalTpe);
    }
}
