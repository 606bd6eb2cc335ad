namespace DalvoNo.Infrastructure.Pilotes;

/// <summary>
/// L'état d'un périphérique de tiroir-caisse vu par Windows : identifiant d'instance,
/// identifiant matériel, nom, code d'erreur du gestionnaire de configuration et port éventuel.
/// </summary>
public sealed record EtatPeripheriqueTiroir(string DeviceId, string IdMateriel, string Nom,
    int CodeErreur, string? Port);
