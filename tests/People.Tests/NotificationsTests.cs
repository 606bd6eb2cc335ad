/*
 * Tests two notification paths that open their own database connection from the DALVONO_PG_CONN
 * environment variable rather than the fixture's factory. One is rule-based push notifications
 * sent by NotificationsOfficineService. The other is Telegram messages written by
 * JournalMouvementsEntrees after a delay. Each test points the variable at the fixture's database
 * and restores it in finally. The collection runs without parallelism because the variable and the
 * static caches are process-wide. Results are read back from the push and Telegram outbox tables.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Core.Notifications.Entrees;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Setup;

namespace People.Tests;

/// <summary>NotificationsOfficineService opens its own AppDbContext (DALVONO_PG_CONN): alone in the run.</summary>
[CollectionDefinition("notifications", DisableParallelization = true)]
public class NotificationsSeules;

/// <summary>Notification rules: only a targeted product is told, on the rule's channel, and a
/// rule changed in the base is read again once the service's cache is invalidated.</summary>
[Collection("notifications")]
public class NotificationsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Une_regle_ciblee_ne_pousse_que_ses_produits_et_se_relit_apres_invalidation()
    {
        // A random Guid as the product key keeps this rule's target apart from any other rows in
        // the shared database.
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
        // The previous value is saved first so finally can put it back, even when it was unset.
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", db.ConnectionString);
        try
        {
            var service = new NotificationsOfficineService(new PharmacistNotifier());
            // The key is sent in upper case and still matches the lower-case target, so matching
            // ignores case. The second call targets another product and is not sent.
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 2", "mvt:1", cleCible: produit.ToUpperInvariant());
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 1", "mvt:2", cleCible: Guid.NewGuid().ToString());
            // Rules are deactivated directly in the database while the service still caches the
            // active rule. So the third event is still sent, and only after Invalider does the
            // fourth see the change.
            await using (var ctx = db.Contexte())
                await ctx.NotificationRegles.ExecuteUpdateAsync(s => s.SetProperty(r => r.Actif, false));
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 3", "mvt:3", cleCible: produit);
            service.Invalider();
            await service.DeclencherAsync(TypeRegleNotification.MouvementProduit, "Sortie 4", "mvt:4", cleCible: produit);

            await using var lecture = db.Contexte();
            var envois = await lecture.NotificationPushOutbox.OrderBy(o => o.Id).ToListAsync();
            // Each call's uniqueness key ends up as CleUnicite, and the event type is stored as
            // the enum member's name.
            Assert.Equal(new[] { "mvt:1", "mvt:3" }, envois.Select(o => o.CleUnicite));
            Assert.All(envois, o => Assert.Equal("MouvementProduit", o.TypeEvenement));
        }
        finally { Environment.SetEnvironmentVariable("DALVONO_PG_CONN", serveur); }
    }

    [Fact]
    public async Task Une_entree_modifiee_part_sur_telegram_apres_le_delai_seulement_si_la_regle_est_active()
    {
        var entree = new EntreeRegularisationSet { Motif = "Casse", DateEntree = DateTime.Today };
        await using (var ctx = db.Contexte())
        {
            // The alert follows only regularisation entries; it must exist and be active before
            // the entry is changed.
            ctx.AlertesMouvementsEntrees.Add(new AlerteMouvementsEntreesSet { Actif = true, TypesSuivis = "Regularisation" });
            ctx.Add(entree);
            await ctx.SaveChangesAsync();
        }
        var serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN");
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", db.ConnectionString);
        // ParametresCache is static, so its current value is kept here and set back in finally.
        var parametres = ParametresCache.Current;
        ParametresCache.Set(new ParametreSet { TelegramChatIdPharmacien = "4242" });
        // Runs the startup registrations so entity changes are observed; finally resets
        // AppDbContext.Observateur to null afterwards.
        InscriptionsDemarrage.Enregistrer(new Prism.Unity.UnityContainerExtension(), new ApplicationSettings());
        // A 300 ms delay lets the message go out well inside the first 500 ms read of the outbox.
        JournalMouvementsEntrees.Delai = TimeSpan.FromMilliseconds(300);
        JournalMouvementsEntrees.Invalider();
        try
        {
            // Reads the outbox every 500 ms until it holds `attendus` rows or `essais` reads are done.
            async Task<List<string>> ModifierPuisLireAsync(string motif, int attendus, int essais)
            {
                await using (var ctx = db.Contexte())
                {
                    (await ctx.Set<EntreeRegularisationSet>().SingleAsync(e => e.Id == entree.Id)).Motif = motif;
                    await ctx.SaveChangesAsync();
                }
                // For the first change, 30 reads give about 15 seconds for one message to arrive.
                // After deactivation, 4 reads give about 2 seconds in which no second message may
                // appear.
                for (var essai = 1; ; essai++)
                {
                    await Task.Delay(500);
                    await using var lecture = db.Contexte();
                    var textes = await lecture.NotificationTelegramOutbox.OrderBy(o => o.Id).Select(o => o.Texte).ToListAsync();
                    if (textes.Count >= attendus || essai >= essais) return textes;
                }
            }

            var textes = await ModifierPuisLireAsync("Périmés", 1, 30);
            // The message starts with the entry's id and shows the old and the new motif.
            Assert.StartsWith($"✏️ Régularisation de stock modifiée — réf. {entree.Id}\n", Assert.Single(textes));
            Assert.Contains("Motif : Casse → Périmés", textes[0]);

            await using (var ctx = db.Contexte())
                await ctx.AlertesMouvementsEntrees.ExecuteUpdateAsync(s => s.SetProperty(a => a.Actif, false));
            // The journal's cached alert is dropped so the inactive state is read. The second
            // change must add nothing, leaving a single text in the outbox.
            JournalMouvementsEntrees.Invalider();
            Assert.Single(await ModifierPuisLireAsync("Vol", 2, 4));
        }
        finally
        {
            AppDbContext.Observateur = null;
            ParametresCache.Set(parametres);
            JournalMouvementsEntrees.Delai = TimeSpan.FromSeconds(90);
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", serveur);
        }
    }
}
