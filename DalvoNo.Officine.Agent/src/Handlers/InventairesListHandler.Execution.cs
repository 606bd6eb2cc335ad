using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    public partial class InventairesListHandler
    {
        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(dbFactory, requete.EmployeId, ct);
            using AppDbContext db = dbFactory();
            List<InventaireDto> liste = await db.Set<InventairesSet>().AsNoTracking()
                .OrderByDescending(i => i.DateOuverture).Take(200)
                .Select(i => new InventaireDto(i.Id, i.DateOuverture,
                    i.EmployeSet != null ? i.EmployeSet.Nom + " " + i.EmployeSet.Prenom : "Admin", i.TotalDiff,
                    db.Set<LigneInventaireSet>().Count(l => l.InventairesSetId == i.Id)))
                .ToListAsync(ct);
            return voitTotaux ? liste : liste.Select(i => i.SansTotaux()).ToList();
        }
    }
}
