namespace DalvoNo.Officine.Agent.Services;

/// <summary>Une ligne du total de caisse — pur, testable.</summary>
internal sealed record TotalCaisse(
    string Libelle, decimal Total, int Nombre, decimal Credit, int NombreCredit, decimal Regle = 0m)
{
    /// <summary>Solde réellement dû de la ligne — le versement en espèces d'un reliquat de crédit en réduit le compte.</summary>
    public decimal ResteACredit => Credit - Regle;
}
