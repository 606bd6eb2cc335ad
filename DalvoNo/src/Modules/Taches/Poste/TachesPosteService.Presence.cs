using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches.Poste;

public sealed partial class TachesPosteService
{
    /// <summary>
    /// Signe la présence de l'employé sur ce poste (son dernier signe de vie) ; le précédent,
    /// remplacé sur le poste, n'y est plus.
    /// </summary>
    private static async Task SignerPresenceAsync(int? employeId, int? precedent)
    {
        await using var db = new AppDbContext();
        var maintenant = DateTime.Now;
        if (precedent is int p && p != employeId)
            await db.PresencesEmployes.Where(x => x.EmployeSetId == p && x.Poste == Environment.MachineName)
                .ExecuteDeleteAsync();
        if (employeId is not int id) return;
        var presence = await db.PresencesEmployes.FirstOrDefaultAsync(x => x.EmployeSetId == id);
        if (presence is null)
            db.PresencesEmployes.Add(presence = new PresenceEmployeSet { EmployeSetId = id, Depuis = maintenant });
        else if (presence.Poste != Environment.MachineName)
            presence.Depuis = maintenant;
        presence.Poste = Environment.MachineName;
        presence.DernierSigne = maintenant;
        await db.SaveChangesAsync();
    }
}
