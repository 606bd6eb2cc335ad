using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Reception deja saisie, proposee au rapprochement commande / entree.
/// </summary>
public record EntreeRapprochableDto(
    int EntreeId,
    string Numero,
    DateTime DateEntree,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    int NbLignes,
    bool Liee,
    int NbAutresCommandes);
