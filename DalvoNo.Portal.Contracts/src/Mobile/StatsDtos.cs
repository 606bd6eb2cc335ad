/*
 * Immutable positional records that carry aggregated sales and purchase figures, grouped by month,
 * weekday, hour or supplier, plus a count and amount of pending instances.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record MoisCaStatDto(int Annee, int Mois, decimal CA);

public record JourSemaineCaStatDto(
    int JourSemaine,
    string Jour,
    decimal CaGlobal,
    decimal VentesLibres,
    decimal Conventions,
    decimal Cnas,
    decimal Casnos,
    decimal CaBl,
    decimal CaFacture);

public record HeureCaStatDto(int Heure, decimal CA);

public record FournisseurCaStatDto(
    string Fournisseur,
    int Annee,
    int Mois,
    decimal Total);

/// <summary>
/// EstAutres is optional and defaults to false, so callers that build this record positionally may
/// omit it.
/// </summary>
public record FournisseurVenteStatDto(
    string Fournisseur,
    decimal CA,
    decimal CoutAchat,
    int NbVentes,
    bool EstAutres = false);

public record InstancesEnAttenteStatDto(int Nb, decimal Montant);
