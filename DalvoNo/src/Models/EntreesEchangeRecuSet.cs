namespace DalvoNo.Models;

/// <summary>
/// Goods received from a partner pharmacy in an exchange.
/// </summary>
public class EntreesEchangeRecuSet : EntreeSet
{
    private int pharmaciePartenaireId;
    public int PharmaciePartenaireId { get => pharmaciePartenaireId; set => SetProperty(ref pharmaciePartenaireId, value); }

    private PharmaciePartenaireSet pharmaciePartenaireSet;
    public virtual PharmaciePartenaireSet PharmaciePartenaireSet { get => pharmaciePartenaireSet; set => SetProperty(ref pharmaciePartenaireSet, value); }
}
