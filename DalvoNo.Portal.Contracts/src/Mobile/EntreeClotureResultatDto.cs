namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Résultat minimal de clôture/ouverture d'une entrée de stock. `Change = false` quand
/// l'entrée avait déjà l'état demandé.
/// </summary>
public record EntreeClotureResultatDto(int EntreeId, DateTime? DateCloture, bool Change);
