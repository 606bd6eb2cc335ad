using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Envoi des récapitulatifs d'alertes, au plus une fois par heure : les alertes ne partent plus une à une.
///
/// Les lignes d'une heure close sont groupées par règle et par chat : un message par groupe, le découpage
/// délégué à <see cref="PharmacistNotifier.Decouper"/>. Les morceaux passent dans la sortie, le premier lié aux
/// suivants, puis les lignes sont marquées envoyées dans la même transaction.
///
/// Une erreur n'est pas avalée sans trace : journalisée en Warning, l'heure est retentée à la suivante.</summary>
public class TelegramDigestFlusher : BackgroundService
{
    /// <summary>
    /// A few seconds past the hour, so rows created right at the hour boundary fall in the closed
    /// hour.
    /// </summary>
    private static readonly TimeSpan DecalageApresHeure = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AttenteDemarrage = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetentionVersees = TimeSpan.FromDays(7);

    private readonly Func<AppDbContext> _dbFactory;
    private readonly ILogger<TelegramDigestFlusher> _logger;

    public TelegramDigestFlusher(Func<AppDbContext> dbFactory, ILogger<TelegramDigestFlusher> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(AttenteDemarrage, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // One run at start-up sends hours that closed while the agent was stopped.
        await VidangeProtegeeAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            var maintenant = DateTime.Now;
            var prochaine = DebutHeure(maintenant).AddHours(1) + DecalageApresHeure;
            var attente = prochaine - maintenant;
            // Guards against a negative or zero wait, for example when the clock is set back
            // across the target time.
            if (attente <= TimeSpan.Zero) attente = TimeSpan.FromMinutes(1);

            try
            {
                await Task.Delay(attente, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await VidangeProtegeeAsync(stoppingToken);
        }
    }

    /// <summary>Une erreur n'arrête pas la tâche : elle sera retentée. L'annulation à l'arrêt est ignorée sans
    /// être journalisée comme une erreur.</summary>
    private async Task VidangeProtegeeAsync(CancellationToken ct)
    {
        try
        {
            await ViderAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(_logger, ex,
                "Récapitulatif Telegram horaire en échec — nouvelle tentative à la prochaine heure.");
        }
    }

    private async Task ViderAsync(CancellationToken ct)
    {
        using var db = _dbFactory();

        var maintenant = DateTime.Now;
        var debutHeureCourante = DebutHeure(maintenant);

        // Only rows from before the current hour are taken. At 14:20, rows created at 13:59 are
        // sent and rows created at 14:05 wait for the 15:00 run.
        var enAttente = await db.Set<NotificationTelegramDigestSet>()
            .Where(d => d.EnvoyeLe == null && d.CreeLe < debutHeureCourante)
            .OrderBy(d => d.Id)
            .ToListAsync(ct);

        // Tout passe dans la transaction : ou bien les lignes sont envoyées ET datées, ou rien ne l'est et
        // l'heure sera retentée telle quelle.
        var transaction = enAttente.Count > 0 ? await db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            // One summary per rule and target chat pair, so the same rule sent to two chats makes
            // two messages.
            foreach (var groupe in enAttente.GroupBy(d => new { d.Type, d.ChatIdCible }))
            {
                var lignes = groupe.Select(d => d.Ligne).ToList();
                var libelle = $"{Titre(groupe.Key.Type)} — {Fenetre(groupe.Min(d => d.CreeLe), groupe.Max(d => d.CreeLe))}";
                var texte = $"{libelle}\n{lignes.Count} ligne(s) sur la période.";

                var morceaux = PharmacistNotifier.Decouper(texte, lignes);
                // Later pieces are spaced from this moment: with three pieces, piece 2 waits one
                // EspacementMorceaux and piece 3 waits two.
                var depart = DateTime.Now;
                NotificationTelegramOutboxSet? premier = null;
                for (var i = 0; i < morceaux.Count; i++)
                {
                    var morceau = new NotificationTelegramOutboxSet
                    {
                        ChatIdCible = groupe.Key.ChatIdCible,
                        Texte = morceaux[i],
                        EstTest = false,
                        Regle = groupe.Key.Type,
                        PremierMorceauId = premier?.Id,
                        NePasEnvoyerAvant = i == 0
                            ? null
                            : depart + TimeSpan.FromTicks(PharmacistNotifier.EspacementMorceaux.Ticks * i),
                    };
                    db.Set<NotificationTelegramOutboxSet>().Add(morceau);
                    // The early save runs inside the transaction, so a later failure also rolls
                    // back this first piece.
                    if (i == 0 && morceaux.Count > 1)
                    {
                        // L'id du premier morceau, généré ici, sert de liaison à ceux qui suivent.
                        await db.SaveChangesAsync(ct);
                        premier = morceau;
                    }
                }

                // Rows are marked only after their pieces are queued; the final save and the
                // commit make both visible together.
                foreach (var d in groupe)
                    d.EnvoyeLe = DateTime.Now;

                LoggerExtensions.LogInformation(_logger,
                    "Récapitulatif {Type} : {Lignes} ligne(s) en {Messages} message(s).",
                    groupe.Key.Type, lignes.Count, morceaux.Count);
            }

            // Sent rows are removed after seven days; unsent rows are never removed here, whatever
            // their age.
            var seuil = DateTime.Now - RetentionVersees;
            var versees = await db.Set<NotificationTelegramDigestSet>()
                .Where(d => d.EnvoyeLe != null && d.EnvoyeLe < seuil)
                .ToListAsync(ct);
            if (versees.Count > 0)
                db.RemoveRange(versees);

            // With no pending rows there is no transaction, so deleting old rows is saved on its
            // own.
            if (enAttente.Count > 0 || versees.Count > 0)
                await db.SaveChangesAsync(ct);

            if (transaction != null)
                await transaction.CommitAsync(ct);
        }
        finally
        {
            if (transaction != null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Keeps the DateTimeKind of the instant passed in; DateTime.Now gives local time, so the hours
    /// are local hours.
    /// </summary>
    private static DateTime DebutHeure(DateTime instant) =>
        new(instant.Year, instant.Month, instant.Day, instant.Hour, 0, 0);

    /// <summary>Fenêtre affichée : une heure pleine quand le lot tient dans une heure close, les deux bornes sinon.</summary>
    private static string Fenetre(DateTime debut, DateTime fin)
    {
        var debutHeure = DebutHeure(debut);
        // If a batch spans several hours, for example after downtime, both exact bounds are shown
        // instead of one hour.
        return fin < debutHeure.AddHours(1)
            ? $"{debutHeure:HH}h–{debutHeure.AddHours(1):HH}h"
            : $"{debut:dd/MM HH:mm} → {fin:dd/MM HH:mm}";
    }

    /// <summary>
    /// An unknown rule still sends, with a generic title.
    /// </summary>
    private static string Titre(string type) => type switch
    {
        "MouvementProduit" => "📦 Mouvements de produits",
        "StockSeuil" => "📉 Produits sous le seuil",
        "SortieSaisieManuelle" => "⚠️ Ventes saisies à la main",
        _ => "🔔 Récapitulatif",
    };
}
