namespace DalvoNo.Modules.Fournisseurs.Creances;

/// <summary>Échéances affichées : toutes, échues ou à venir.</summary>
public enum FiltreCreance
{
    Tous,
    Echus,
    AVenir,
}
