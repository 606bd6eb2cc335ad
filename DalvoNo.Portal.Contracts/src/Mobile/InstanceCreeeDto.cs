using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Résultat de la création d'instance : part assuré/caisse, lignes rejetées et avertissements.</summary>
public record InstanceCreeeDto(
    bool Acceptee,
    int? InstanceId,
    decimal PartAssure,
    decimal PartCaisse,
    IReadOnlyList<LigneRejeteeDto> Rejets,
    string? Avertissement = null);
