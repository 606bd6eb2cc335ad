/*
 * Saves notification rule settings for an agent request: it reads the payload, requires the Update
 * permission on NotificationsConfiguration, then runs the save once per OperationId through the
 * idempotence service. Two rule types live as single rows with Id 1 in their own tables, and every
 * other type lives in NotificationRegles with its targets. Targets are replaced as a whole when
 * the request carries a list. After saving, database rules and the two single-row settings are
 * merged to count active rules and to list active ones that would reach nobody.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Enregistre les réglages des notifications (<c>notificationRegles.enregistrer</c>).
///
/// Demande la permission <c>NotificationsConfiguration → Update</c> : ces
/// réglages gouvernent ce que l'officine envoie par Telegram et par push.
///
/// <b>Idempotence.</b> L'appareil peut rejouer l'envoi après une coupure ; la
/// répétition doit renvoyer le même résultat sans rien refaire (clef =
/// <c>OperationId</c> de la requête).
/// </summary>
public class NotificationReglesEnregistrerHandler(
    Func<AppDbContext> dbFactory,
    Idempotence idempotence) : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory = dbFactory;
    private readonly Idempotence _idempotence = idempotence;

    public string Methode => "notificationRegles.enregistrer";

    /// <inheritdoc/>
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null PayloadJson becomes an empty string, which JsonSerializer rejects with a
        // JsonException. The ArgumentException is raised only when the payload is the JSON literal
        // null.
        EnregistrerReglesNotificationRequest demande = JsonSerializer.Deserialize<EnregistrerReglesNotificationRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour notificationRegles.enregistrer.");

        // The permission check runs before the idempotence wrapper, so every replay is checked
        // again and fails if the permission is gone.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "NotificationsConfiguration", "Update", ct, false);

        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, requete.EmployeId.HasValue ? (int?)requete.EmployeId.Value : null, () => EnregistrerAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<ReglesEnregistreesDto> EnregistrerAsync(EnregistrerReglesNotificationRequest demande, long? employeId, CancellationToken ct)
    {
        // This rejects both a null list and an empty list.
        if (demande.Regles is not { Count: > 0 })
        {
            throw new ErreurMetierException("regles_absentes", "Aucune règle à enregistrer.");
        }

        using IDisposable ambiance = AmbianceEmploye.Definir(employeId.HasValue ? (int?)employeId.Value : null);
        using AppDbContext db = _dbFactory();

        // All rules and their targets are loaded once so the loop can match types in memory. A
        // rule created in the loop is added to this list too, so a type sent twice in one request
        // updates that single new row instead of inserting a second one.
        var enBase = await db.NotificationRegles.Include(r => r.Cibles).ToListAsync(ct);
        // Holds the two single-row settings, shaped as rules only for the final count. They are
        // never added to db.NotificationRegles.
        var locales = new List<NotificationRegleSet>();   // traitées hors NotificationRegles

        foreach (RegleNotificationAEnregistrer envoyee in demande.Regles)
        {
            TypeRegleNotification type = CatalogueRegles.DepuisContrat(envoyee.Type);
            // First throws if the catalogue has no descriptor for the type.
            CatalogueRegles.Descriptif descriptif = CatalogueRegles.Tout.First(d => d.Type == type);

            // 1) Deux cas rangés ailleurs qu'en NotificationRegles -------------

            if (CatalogueRegles.EstReglageLocal(type))
            {
                // The row with Id 1 is created on the first save and updated afterwards.
                if (type == TypeRegleNotification.AvisControleMedicalEnRetard)
                {
                    AlerteAvisControleMedicalSet? ligne = await db.AlertesAvisControleMedical
                        .FirstOrDefaultAsync(x => x.Id == 1, ct);
                    if (ligne is null)
                    {
                        ligne = new AlerteAvisControleMedicalSet { Id = 1 };
                        db.AlertesAvisControleMedical.Add(ligne);
                    }
                    ligne.Actif = envoyee.Actif;
                    ligne.ParTelegram = envoyee.ParTelegram;
                    ligne.ParPush = envoyee.ParPush;
                    ligne.ModifieLe = DateTime.Now;
                }
                else   // FacturesNonImportees
                {
                    AlerteFacturesNonImporteesSet? ligne = await db.AlertesFacturesNonImportees
                        .FirstOrDefaultAsync(x => x.Id == 1, ct);
                    if (ligne is null)
                    {
                        ligne = new AlerteFacturesNonImporteesSet { Id = 1 };
                        db.AlertesFacturesNonImportees.Add(ligne);
                    }
                    ligne.Actif = envoyee.Actif;
                    ligne.ParTelegram = envoyee.ParTelegram;
                    ligne.ParPush = envoyee.ParPush;
                    ligne.ModifieLe = DateTime.Now;
                }

                locales.Add(new NotificationRegleSet
                {
                    Type = type,
                    Actif = envoyee.Actif,
                    ParTelegram = envoyee.ParTelegram,
                    ParPush = envoyee.ParPush
                });
                // Hour, threshold, periodicity and targets sent for these two types are ignored.
                continue;
            }

            // 2) Règles rangées en NotificationRegles --------------------------

            // Heure bornée côté serveur aussi : un client buggé ou modifié
            // ne doit pas pouvoir poser 25.
            if (envoyee.HeureEnvoi is < 0 or > 23)
            {
                // A validation failure here stops the request before SaveChangesAsync, so changes
                // made to earlier rules in the same request are discarded with the context.
                throw new ErreurMetierException("heure_invalide", "L'heure d'envoi doit être comprise entre 0 et 23.");
            }

            // A null threshold passes, and zero is accepted.
            if (envoyee.SeuilPersonnalise is { } seuilDemande && seuilDemande < 0)
            {
                throw new ErreurMetierException("seuil_invalide", "Un seuil de stock ne peut pas être négatif.");
            }

            NotificationRegleSet? regle = enBase.FirstOrDefault(x => x.Type == type);
            if (regle is null)
            {
                regle = new NotificationRegleSet { Type = type, CreeLe = DateTime.Now };
                db.NotificationRegles.Add(regle);
                enBase.Add(regle);
            }

            regle.Actif = envoyee.Actif;
            regle.ParTelegram = envoyee.ParTelegram;
            regle.ParPush = envoyee.ParPush;
            // For report rules a missing Periodicite is converted from the enum's default value.
            // All other types store null.
            regle.Periodicite = descriptif.EstRapport ? CatalogueRegles.DepuisContrat(envoyee.Periodicite.GetValueOrDefault()) : null;
            regle.HeureEnvoi = envoyee.HeureEnvoi;
            // Thresholds are kept only for threshold rules, and other types store null.
            regle.SeuilPersonnalise = descriptif.EstSeuil ? envoyee.SeuilPersonnalise : null;
            regle.ModifieLe = DateTime.Now;

            // A null list leaves existing targets untouched, while an empty list clears them.
            if (envoyee.Cibles is { } cibles)
            {
                RemplacerCibles(regle, descriptif, cibles);
            }
        }

        // One save covers every rule and single-row setting in the request.
        await db.SaveChangesAsync(ct);

        // 3) Ce que renvoie le serveur est la vérité de la base, tous types
        //    confondus (un client qui n'envoie pas une règle ne la supprime pas).

        if (!locales.Any(l => l.Type == TypeRegleNotification.AvisControleMedicalEnRetard)
            && await db.AlertesAvisControleMedical.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct) is { } aviscm)
        {
            locales.Add(new NotificationRegleSet
            {
                Type = TypeRegleNotification.AvisControleMedicalEnRetard,
                Actif = aviscm.Actif,
                ParTelegram = aviscm.ParTelegram,
                ParPush = aviscm.ParPush
            });
        }

        // Unlike the medical-check alert, a missing row here is still reported, as active on both
        // channels.
        if (!locales.Any(l => l.Type == TypeRegleNotification.FacturesNonImportees))
        {
            var fni = await db.AlertesFacturesNonImportees.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
            locales.Add(new NotificationRegleSet
            {
                Type = TypeRegleNotification.FacturesNonImportees,
                Actif = fni?.Actif ?? true,
                ParTelegram = fni?.ParTelegram ?? true,
                ParPush = fni?.ParPush ?? true
            });
        }

        // Only the returned figures use this merged list. The database and context tracking are
        // not affected.
        enBase.AddRange(locales);

        int actives = enBase.Count(r => r.Actif);
        // Types that TryVersContrat cannot map to a mobile value are left out of the list.
        IReadOnlyList<TypeRegleNotificationMobile> muettes = enBase
            .Where(r => r.Actif && EstMuette(r))
            .Select(r => CatalogueRegles.TryVersContrat(r.Type))
            .Where(t => t is not null)
            .Select(t => t!.Value)
            .ToList();

        return new ReglesEnregistreesDto(actives, muettes);
    }

    /// <summary>
    /// Remplace les cibles d'une règle en conservant le motif et la date
    /// d'ajout des cibles déjà présentes sous la même clef.
    /// </summary>
    private static void RemplacerCibles(NotificationRegleSet regle, CatalogueRegles.Descriptif descriptif, IReadOnlyList<CibleRegleDto> cibles)
    {
        // Cash-operation and report rules always take employee targets, whatever AccepteCibles and
        // TypeCible say.
        bool annonceDesOperations = descriptif.EstOperationCaisse || descriptif.EstRapport;

        // Rules that take no targets end up with none, even if the request sent some.
        if (!descriptif.AccepteCibles && !annonceDesOperations)
        {
            regle.Cibles.Clear();
            return;
        }

        // For descriptors that accept targets, TypeCible must be set, or Value throws.
        TypeCibleNotification typeAttendu = annonceDesOperations ? TypeCibleNotification.Employe : descriptif.TypeCible.Value;

        // Existing targets are indexed by trimmed key, ignoring case, with the first one kept on
        // duplicates. This lets Motif and AjouteLe survive the Clear below.
        var historique = regle.Cibles
            .Where(c => !string.IsNullOrWhiteSpace(c.CleCible))
            .GroupBy(c => c.CleCible.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        regle.Cibles.Clear();
        
        // The first occurrence of each key is kept, compared without regard to case on the value
        // as received.
        var ciblesGarderUnique = cibles
            .DistinctBy(c => c.CleCible, StringComparer.OrdinalIgnoreCase);

        foreach (CibleRegleDto recue in ciblesGarderUnique)
        {
            if (string.IsNullOrWhiteSpace(recue.CleCible))
            {
                continue;
            }

            TypeCibleNotification type = CatalogueRegles.DepuisContrat(recue.TypeCible);
            // One mismatched target fails the whole request, because nothing has been saved yet.
            if (type != typeAttendu)
            {
                throw new ErreurMetierException(
                    "cible_incompatible",
                    $"« {descriptif.Titre} » surveille des {typeAttendu}, pas des {type}.");
            }

            // Example: an existing target "PH01" with a Motif, resent as "ph01 ", is stored as
            // "ph01" and keeps its Motif and AjouteLe. A key not seen before gets null for both. A
            // blank Libelle falls back to the trimmed key.
            regle.Cibles.Add(new NotificationRegleCibleSet
            {
                TypeCible = type,
                CleCible = recue.CleCible.Trim(),
                Libelle = string.IsNullOrWhiteSpace(recue.Libelle) ? recue.CleCible.Trim() : recue.Libelle.Trim(),
                Motif = historique.TryGetValue(recue.CleCible.Trim(), out NotificationRegleCibleSet? deja) ? deja.Motif : null,
                AjouteLe = historique.TryGetValue(recue.CleCible.Trim(), out deja) ? deja.AjouteLe : null
            });
        }
    }

    /// <summary>
    /// An active rule is silent when neither channel is on. It is also silent when its type accepts
    /// targets and it has none. For example, Telegram off and push on with zero targets on a
    /// target-accepting type counts as silent.
    /// </summary>
    private static bool EstMuette(NotificationRegleSet r)
    {
        if (!r.ParTelegram && !r.ParPush)
        {
            return true;   // active, mais on ne la reçoit nulle part
        }

        // A type with no descriptor is judged only by its channels.
        CatalogueRegles.Descriptif? d = CatalogueRegles.Tout.FirstOrDefault(d => d.Type == r.Type);

        return d is not null
            && d.AccepteCibles
            && r.Cibles.Count == 0;    // aucune cible surveillée
    }
}
