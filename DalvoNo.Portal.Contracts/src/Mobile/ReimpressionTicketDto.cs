namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Resultat de <c>POST /api/mobile/caisse/sorties/{sortieId}/imprimer-ticket</c>
/// (re-impression différée d'un ticket déjà enregistré, depuis le récap post-
/// encaissement mobile).
///
/// <para>
/// <c>Imprime = true</c> si l'imprimante locale a bien émis le ticket ;
/// <c>Message</c> porte la raison explicite en cas d'échec (imprimante non
/// configurée, papier/thème insuffisant, sortie introuvable, etc.) — UI MAUI
/// affiche une alerte non bloquante, la vente reste validée en base.
/// </para>
/// </summary>
public record ReimpressionTicketDto(
    bool Imprime,
    string? Message);
