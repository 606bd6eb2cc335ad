namespace DalvoNo.Modules.Core.Dtos.Entrees;

/// <summary>Nature d'une ligne d'un dossier d'entrée : ligne d'entrée ou ligne d'avoir.</summary>
public enum NatureLigne { LigneEntree, LigneAvoir }
