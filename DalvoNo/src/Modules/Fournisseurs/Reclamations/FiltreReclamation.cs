namespace DalvoNo.Modules.Fournisseurs.Reclamations;

/// <summary>Réclamations affichées : toutes, en attente ou réglées.</summary>
public enum FiltreReclamation
{
    Toutes,
    EnAttente,
    Reglees,
}
