using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;

namespace People.Tests;

/// <summary>NotificationsOfficineService opens its own AppDbContext (DALVONO_PG_CONN): alone in the run.</summary>
[CollectionDefinition("notifications", DisableParallelization = true)]
public class NotificationsSeules;

/// <summary>Job 10 (notification rules): only a targeted product is told, on the rule's channel, and a
/// rule changed in the base is read again once the service's cache is invalidated.</summary>
[Collection("notifications")]
public class NotificationsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Une_regle_ciblee_ne_pousse_que_ses_produits_et_se_relit_apres_invalidation()
    {
        var produit = Guid.NewGuid().ToString();
        await using (var ctx = db.Contexte())
        {
            ctx.NotificationRegles.Add(new NotificationRegleSet
            {
                Type = TypeRegleNotification.MouvementProduit, Actif = true, ParTelegram = false, ParPush = true,
                Cibles = { new NotificationRegleCibleSet { TypeCible = TypeCibleNotification.Produit, CleCible = produit, Libelle = "DOLIPRANE" } }
            });
            await ctx.SaveChangesAsync();
        }
        var serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN");
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", db.ConnectionString);
        try
        {
            var service = new NotificationsOfficineService(new PharmacistNotifier());
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 2", "mvt:1", cleCible: produit.ToUpperInvariant());
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 1", "mvt:2", cleCible: Guid.NewGuid().ToString());
            await using (var ctx = db.Contexte())
                await ctx.NotificationRegles.ExecuteUpdateAsync(s => s.SetProperty(r => r.Actif, false));
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 3", "mvt:3", cleCible: produit);
            service.Invalider();
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 4", "mvt:4", cleCible: produit);

            await using var lecture = db.Contexte();
            var envois = await lecture.NotificationPushOutbox.OrderBy(o => o.Id).ToListAsync();
            Assert.Equal(new[] { "mvt:1", "mvt:3" }, envois.Select(o => o.CleUnicite));
            Assert.All(envois, o => Assert.Equal("MouvementProduit", o.TypeEvenement));
        }
        finally { Environment.SetEnvironmentVariable("DALVONO_PG_CONN", serveur); }
    }
}
