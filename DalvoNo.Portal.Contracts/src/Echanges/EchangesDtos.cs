namespace DalvoNo.Portal.Contracts.Echanges;

/// <summary>Pharmacie de l'annuaire (consultation globale, tous statuts y
/// compris fermée). Au niveau pharmacie — pas d'officine : une pharmacie
/// adhère au réseau et exerce sur ses pharmacies. RelationExistante
/// pré-renseignée uniquement pour le statut partenariat (un lien mort ne
/// bloque pas une nouvelle invitation).</summary>
public record OfficineAnnuaireDto(
  Guid PharmacieId, string Nom, string Adresse, string Telephone,
  StatutPartenariatEchange? RelationExistante = null);

/// <summary>
/// EstDecideur defaults to false, so PeutRetablir refuses unless a caller sets it explicitly.
/// </summary>
public record PartenariatEchangeDto(
  Guid Id, Guid PartenairePharmacieId, string PartenaireNom, string PartenaireAdresse,
  string PartenaireTelephone, StatutPartenariatEchange Statut, bool EstDemandeur, DateTime CreeLeUtc,
  DateTime? DecideLeUtc = null, string? MessageInvitation = null, int NbEchanges = 0, DateTime? DernierEchangeUtc = null,
  bool EstDecideur = false);

/// <summary>
/// The recipient is a pharmacy, not an officine, matching the directory's pharmacy-level entries.
/// </summary>
public record InviterPartenaireRequest(Guid DestinatairePharmacieId, string? Message = null);
public static class ActionsPartenariat
{
  /// <summary>
  /// Only the invited party, never the requester, may accept or refuse a pending invitation.
  /// </summary>
  public static bool PeutDecider(StatutPartenariatEchange statut, bool estDemandeur)
    => statut == StatutPartenariatEchange.EnAttente && !estDemandeur;
  /// <summary>
  /// Withdrawing is the mirror of deciding: only the requester, and only while pending.
  /// </summary>
  public static bool PeutRetirer(StatutPartenariatEchange statut, bool estDemandeur)
    => statut == StatutPartenariatEchange.EnAttente && estDemandeur;
  public static bool PeutRevoquer(StatutPartenariatEchange statut)
    => statut == StatutPartenariatEchange.Accepte;
  /// <summary>
  /// A revoked or refused partnership may be relaunched by either side, since no role is checked
  /// here.
  /// </summary>
  public static bool PeutRelancer(StatutPartenariatEchange statut)
    => statut == StatutPartenariatEchange.Revoque || statut == StatutPartenariatEchange.Refuse;
  /// <summary>Restaure un partenariat révoqué — seul le décideur (celui qui
  /// l'avait accepté) peut l'initier.</summary>
  public static bool PeutRetablir(StatutPartenariatEchange statut, bool estDecideur)
    => statut == StatutPartenariatEchange.Revoque && estDecideur;
}
