/*
 * Builds the list of notification rules for the agent method "notificationRegles.list", after
 * checking that the employee may read notification settings. Rules stored in the database are
 * merged with the two older alert settings, then every catalogue entry is returned, filled from
 * its matching rule or from defaults. The response also carries the cash operation motives that
 * can be watched and whether a Telegram chat is configured.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class NotificationReglesListHandler : IAgentHandler
{
    /// <summary>
    /// Each call creates a new context; ExecuterAsync disposes the one it opens with a using
    /// declaration.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    public NotificationReglesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "notificationRegles.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission check runs before this handler opens its own context or reads any rule.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "NotificationsConfiguration", "Read", ct);

        using AppDbContext db = _dbFactory();

        // Règles réellement enregistrées en base : la source de vérité.
        var enBase = await db.NotificationRegles.AsNoTracking()
            .Include(r => r.Cibles)
            .ToListAsync(ct);

        // Only the first Parametres row is read; an empty table gives null, which ends as a false
        // flag in the response.
        var chatTelegram = await db.Parametres.AsNoTracking()
            .Select(p => p.TelegramChatIdPharmacien).FirstOrDefaultAsync(ct);

        // Migration par compatibilité : les réglages de l'ancienne page « Alertes »
        // (avis de contrôle, factures non importées) sont restitués comme des
        // règles, même si aucune ligne n'existe encore en base.
        AlerteAvisControleMedicalSet? avis =
            await db.AlertesAvisControleMedical.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1, ct);
        // Only the row with Id 1 counts, and the rule built from it has no targets, periodicity,
        // send hour or threshold, so those take the defaults below.
        if (avis is not null)
        {
            enBase.Add(new NotificationRegleSet
            {
                Type = TypeRegleNotification.AvisControleMedical,
                Actif = avis.Actif,
                ParTelegram = avis.ParTelegram,
                ParPush = avis.ParPush
            });
        }

        AlerteFacturesNonImporteesSet? factures =
            await db.AlertesFacturesNonImportees.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1, ct);
        if (factures is not null)
        {
            enBase.Add(new NotificationRegleSet
            {
                Type = TypeRegleNotification.FacturesNonImportees,
                Actif = factures.Actif,
                ParTelegram = factures.ParTelegram,
                ParPush = factures.ParPush
            });
        }

        // Une règle non enregistrée prend les valeurs par défaut du catalogue.
        var regles = CatalogueRegles.Tout
            .Select(d =>
            {
                // The first match wins: stored rules were loaded before the old alerts were
                // appended, so a stored rule of the same type hides the old setting.
                NotificationRegleSet? r = enBase.FirstOrDefault(x => x.Type == d.Type);
                // With no matching rule the target list is empty; a null Libelle becomes an empty
                // string.
                var cibles = (r?.Cibles ?? new List<NotificationRegleCibleSet>())
                    .Select(c => new CibleRegleDto(CatalogueRegles.VersContrat(c.TypeCible), c.CleCible, c.Libelle ?? ""))
                    .ToList();
                // With no rule and AllumeeParDefaut false, this gives Actif false, ParTelegram
                // true, ParPush false and HeureEnvoi 20; periodicity is only set for reports and
                // the threshold only for threshold rules.
                return new RegleNotificationDto(
                    CatalogueRegles.VersContrat(d.Type),
                    d.Titre,
                    d.Description,
                    r?.Actif ?? d.AllumeeParDefaut,
                    r?.ParTelegram ?? true,
                    r?.ParPush ?? d.AllumeeParDefaut,
                    d.AccepteCibles,
                    d.TypeCible is null ? null : CatalogueRegles.VersContrat(d.TypeCible.Value),
                    d.EstRapport,
                    d.EstSeuil,
                    d.EstOperationCaisse,
                    d.EstRapport
                        ? CatalogueRegles.VersContrat(r?.Periodicite ?? default(PeriodiciteRapport))
                        : null,
                    r?.HeureEnvoi ?? 20,
                    d.EstSeuil ? r?.SeuilPersonnalise : null,
                    cibles);
            })
            .ToList();

        // Each observable motive becomes an option keyed by its enum name, with its label from the
        // catalogue.
        var motifs = MotifsOperationCaisse.Observables
            .Select(m => new MotifCaisseOptionDto(m.ToString(), CatalogueRegles.LibelleMotif(m)))
            .ToList();

        // The Telegram flag is true only when the chat id is neither null nor blank.
        return new ReglesNotificationResponse(regles, motifs, !string.IsNullOrWhiteSpace(chatTelegram));
    }
}
