namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>Raison pour laquelle un produit est affiché comme tueur.</summary>
public enum RaisonTueur
{
    Majoration,
    SousTarifRef,
    SansTarifRef,
    ReferenceInconnue
}
