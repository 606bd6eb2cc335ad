namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>Ouvre l'aperçu A4 imprimable d'une facture de vente (voir <see cref="FactureVentePrintService"/>).</summary>
public interface IFactureVentePrintService
{
    void Show(FactureVentePrintData data);
}
