/*
 * Defines a push event envelope carrying type, uniqueness key, JSON payload text and UTC time,
 * plus opening and closing session payloads.
 */
namespace DalvoNo.Portal.Contracts.Notifications;

public record EvenementPush(
    TypeNotification Type,
    string CleUnicite,
    string DonneesJson,
    DateTime SurvenuLeUtc);

public record SessionOuverteData(string Poste, string Employe, decimal FondCaisse, DateTime HeureLocale);
public record SessionClotureeData(string Poste, string Employe, decimal MontantTheorique, decimal MontantCloture, decimal Difference);
