using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Echanges;

/// <summary>
/// Résumé d'un transfert, usage liste (entrants ET sortants).
///
/// On porte les deux paires « pharmacie » (expéditeur et destinataire) pour que le même DTO serve
/// les deux vues : l'appelant lit celle qui le concerne et ignore l'autre.
/// </summary>
public record EchangeTransfertDto(
	Guid Id,
	Guid ExpediteurPharmacieId,
	string ExpediteurNom,
	Guid DestinatairePharmacieId,
	string DestinataireNom,
	long SortieLocaleId,
	string Reference,
	DateTime DateDocument,
	StatutTransfertEchange Statut,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalRemise,
	int NbLignes,
	string MotifRefus,
	DateTime CreeLeUtc,
	DateTime? DecideLeUtc);

/// <summary>
/// Détail d'un transfert : son en-tête plus ses lignes.
/// </summary>
public record EchangeTransfertDetailDto(EchangeTransfertDto Entete, IReadOnlyList<EchangeLigneTransfertDto> Lignes);

/// <summary>
/// Demande d'acceptation d'un transfert.
/// </summary>
public record AccepterTransfertRequest(Guid TransfertId);

/// <summary>
/// Demande de refus d'un transfert. Le motif est facultatif.
/// </summary>
public record RefuserTransfertRequest(Guid TransfertId, string? Motif);

/// <summary>
/// Réponse de synchronisation des échanges : les partenariats, les transferts entrants avec leurs
/// lignes (<see cref="EchangeTransfertDetailDto"/>), les transferts sortants en en-têtes seuls
/// (<see cref="EchangeTransfertDto"/>) et le nouveau curseur.
/// </summary>
public record EchangeSyncReponse(
	IReadOnlyList<PartenariatEchangeDto> Partenariats,
	IReadOnlyList<EchangeTransfertDetailDto> TransfertsEntrants,
	IReadOnlyList<EchangeTransfertDto> TransfertsSortants,
	DateTime NouveauCurseur);

/// <summary>
/// Paramètres facultatifs d'une liste des transferts entrants — <c>Statut</c> non renseigné
/// signifie « tous les statuts ».
/// </summary>
public record EchangesEntrantsRequest(StatutTransfertEchange? Statut = null);
