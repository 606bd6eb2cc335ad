/*
 * Immutable positional record pairing a Message string with an AdminClientDetailDto.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientActionDto(string Message, AdminClientDetailDto Client);
