namespace GarreDex.Core;

/// <summary>
/// Une ligne de médicament de la facture CHIFA : un code CNAS à un prix, avec ses quantités et sa
/// posologie, telle que DalvoNo la saisit dans CHIFA_OFFICINE.
/// </summary>
public class LotChifa
{
    public string CodeCnas { get; set; }
    public string NomMedicament { get; set; }
    public decimal Prix { get; set; }
    public int Qte { get; set; }
    public int QteRemboursee { get; set; }
    public int Duree { get; set; }
    public double NombreUniteMedicament { get; set; }
    public string? Forme { get; set; }
    public int FrequenceDePrises { get; set; }
    public string? CycleDePrise { get; set; }
    public bool IsMedic { get; set; }
    public decimal TarifRef { get; set; }
    public bool IsLocal { get; set; }
    public bool IsSubstitue { get; set; }
    public string? NumEnrPrescrit { get; set; }
}
