/*
 * Positional record pairing a title with its text, both non-nullable strings.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClauseVitrineDto(
    string Titre,
    string Texte);
