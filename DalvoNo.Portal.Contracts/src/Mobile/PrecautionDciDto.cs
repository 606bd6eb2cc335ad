using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Précaution climatique (Vent Nord/Sirocco/Canicule) et personne sensible
/// (Enfant/Nourrisson/Femme enceinte).
/// </summary>
public record PrecautionDciDto(string Domaine, int Niveau, string Libelle);
