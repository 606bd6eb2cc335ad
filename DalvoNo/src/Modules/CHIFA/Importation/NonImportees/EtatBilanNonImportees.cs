namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

/// <summary>Issue du bilan des factures CHIFA signées mais non importées.</summary>
public enum EtatBilanNonImportees
{
    Inconnu,
    Etabli,
    AucunePreuveDeRapprochement,
    BaseChifaInjoignable,
    BaseOfficineInjoignable,
}

/// <summary>Statut d'import d'une facture CHIFA signée dans les ventes (rapprochement avec la base de l'officine).</summary>
public enum StatutImportFacture
{
    Inconnu,
    AImporter,
    Importee,
    NonImportee,
    Annulee,
}
