/*
 * Positional records carrying counts and decimal amounts grouped by code, type, reason, state or
 * prescriber, with value equality and no logic.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ChifaTauxStatDto(string Code, string Label, decimal Total, int Nb);

public record ChifaTypeBenefStatDto(string Type, string Emoji, int Nb, int NbFactures, decimal Montant);

public record ChifaCmStatDto(int NbFactures, decimal QteTotal, decimal QteAccord, decimal QteRej, decimal Montant, int NbLignesRejetees);

public record ChifaMotifRejetStatDto(string Motif, int Nb);

public record ChifaBordereauEtatStatDto(string Etat, string Emoji, int Nb, decimal MontantVire);

/// <summary>
/// The builder sets Rang; the record neither computes nor checks it.
/// </summary>
public record ChifaPrescripteurStatDto(int Rang, string Nom, int Nb, decimal Montant);
