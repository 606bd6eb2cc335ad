/*
 * Holds the data for one bulk item's barcode ticket; Qte defaults to 1.
 */
namespace DalvoNo.Modules.Core.Printing;

public class VracBarcodeTicket : IPrintableBarcodeTicket
{
    public string NomCommercial { get; set; }
    public string CodeBarre { get; set; }
    public decimal PrixVente { get; set; }
    public System.DateTime? Expiration { get; set; }
    public decimal Qte { get; set; } = 1;
}
