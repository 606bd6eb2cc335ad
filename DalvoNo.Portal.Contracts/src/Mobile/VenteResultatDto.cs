using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Resultat de l'enregistrement + impression ticket d'une caisse rapide sur le
/// mobile (<c>POST /api/mobile/caisse/{sessionId}/encaisser</c>).
///
/// <para>
/// <c>TicketImprime = true</c> uniquement si le ticket a vraiment ete imprime.
/// Si l'impression echoue en fin d'operation (les donnees-ligne sont deja
/// persistees), <c>SortieId</c> reste renseigne, <c>TicketImprime</c> passe a
/// false et <c>MessageTicket</c> porte la raison (imprimante necessaire,
/// papier/theme insuffisant, erreur interne, etc.).
/// </para>
///
/// <para>
/// <c>MontantEspeces</c> / <c>MontantTPE</c> : ventilation lue depuis
/// <c>SortieFinanciere.MontantEspeces/MontantTPE</c> persiste dans la meme
/// transaction — la vraie ventilation choisie par le caissier au reglement,
/// PAS le detail <c>ModesPaiement</c> de la sortie.
/// </para>
/// </summary>
public record VenteResultatDto(
    bool Acceptee,
    int? SortieId,
    decimal TotalNet,
    decimal TotalMarge,
    decimal MontantEspeces,
    decimal MontantTPE,
    bool TicketImprime,
    string? MessageTicket,
    IReadOnlyList<LigneRejeteeDto> Rejets);
