namespace DalvoNo.Modules.Core.Printing;

/// <summary>Ce qu'une étiquette code-barres imprime : produit, code, prix, péremption, nombre d'exemplaires.</summary>
public interface IPrintableBarcodeTicket
{
    string NomCommercial { get; }
    string CodeBarre { get; }
    decimal PrixVente { get; }
    DateTime? Expiration { get; }
    decimal Qte { get; set; }
}

/// <summary>Aperçu et impression d'étiquettes code-barres (voir <see cref="PrintPreviewService"/>).</summary>
public interface IPrintPreviewService
{
    /// <summary>Ouvre l'aperçu de l'étiquette dans une fenêtre titrée <paramref name="windowTitle"/>.</summary>
    void Show(IPrintableBarcodeTicket printableBarcodeTicket, string windowTitle);

    /// <summary>Envoie l'étiquette (Qte exemplaires) à l'imprimante nommée, sans aperçu.</summary>
    void SendToPrinter(IPrintableBarcodeTicket printableBarcodeTicket, string printerName);
}
