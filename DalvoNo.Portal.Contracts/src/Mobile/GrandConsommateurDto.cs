/*
 * Immutable record of one client's latest quantity, latest date and cumulative quantity.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile
{
    public record GrandConsommateurDto(
       string Client,
       decimal DerniereQte,
       DateTime DerniereFois,
       decimal QteTotale);
}
