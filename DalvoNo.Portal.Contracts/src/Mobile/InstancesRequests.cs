using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Filtre du journal d'instances.</summary>
public record InstancesListRequest(
     bool InclureReglees = false,
     DateOnly? Du = null,
     DateOnly? Au = null,
     string? Recherche = null,
     int Page = 1,
     int TaillePage = JournalConventions.TaillePageDefaut,
     string? CriteresJson = null,
     bool SeulementEchues = false,
     bool AvecLignes = false);

/// <summary>Ligne du journal d'instances.</summary>
public record InstanceJournalDto(
     int Id,
     DateTime Date,
     string Client,
     string? Nss,
     string? Employe,
     [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
     [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalTrAssure,
     DateTime? DatePrevueSignature,
     DateTime? DateEcheance,
     string? MotifsInstance,
     bool EstDepannage,
     bool ManqueCachetMedecin,
     bool ManqueCachetHopital,
     bool ARature,
     bool EstReglee,
     bool AProduitsManquants = false,
     string? TelephoneClient = null,
     IReadOnlyList<VenteLigneDto>? Lignes = null,
     int NbNotesVocales = 0);
