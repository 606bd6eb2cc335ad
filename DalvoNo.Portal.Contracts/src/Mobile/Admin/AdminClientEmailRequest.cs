/*
 * Positional record holding two strings, Sujet and Message, compared by value.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientEmailRequest(string Sujet, string Message);
