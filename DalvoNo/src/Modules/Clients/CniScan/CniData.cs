/*
 * Holds the fields read from an identity document as strings that default to empty, along with the
 * document's type.
 */
namespace DalvoNo.Modules.Clients.CniScan;

public class CniData
{
    public string Nom { get; set; } = string.Empty;
    public string Prenom { get; set; } = string.Empty;
    /// <summary>
    /// Dates are kept as text, and nothing here parses or checks them.
    /// </summary>
    public string DateNaissance { get; set; } = string.Empty;
    public string NPI { get; set; } = string.Empty;
    public string Adresse { get; set; } = string.Empty;
    public string DateEmission { get; set; } = string.Empty;
    public string DateExpiration { get; set; } = string.Empty;
    public string Nin { get; set; } = string.Empty;
    public CniDocumentType DocumentType { get; set; }
}
