namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Une ligne qui sait elle-même quel lot ou produit la trace de stock doit ouvrir.
/// </summary>
public interface ITraceable
{
    CibleTrace CibleTrace { get; }
}
