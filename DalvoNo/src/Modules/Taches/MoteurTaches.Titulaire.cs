using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using NotifAlerte = DalvoNo.Modules.Core.Notifications.NotificationsOfficineService;

namespace DalvoNo.Modules.Taches;

public partial class MoteurTaches
{
    /// <summary>
    /// Ce qui attend le titulaire : les tâches à valider et les bloquées, chacune une seule fois
    /// par état (clé d'unicité).
    /// </summary>
    private async Task AlerterTitulaireAsync(AppDbContext db, DateTime maintenant, CancellationToken ct)
    {
        var enAttente = await db.Taches.AsNoTracking()
            .Where(t => (t.Statut == StatutsTache.AValider || t.Statut == StatutsTache.Bloquee) && t.ProgrammeeLe <= maintenant)
            .OrderBy(t => t.ModifieLe).ToListAsync(ct);
        if (enAttente.Count == 0) return;
        var elements = enAttente.Select(t => new NotifAlerte.ElementAlerte
        {
            Ligne = $"• {t.Titre} — {(t.Statut == StatutsTache.Bloquee ? "bloquée : " + t.MotifBlocage : "à valider")}",
            CleUnicite = $"tache-titulaire:{t.Id:N}:{t.Statut}",
        }).ToList();
        await _telegram("⚕ Tâches qui attendent votre décision", elements);
    }
}
