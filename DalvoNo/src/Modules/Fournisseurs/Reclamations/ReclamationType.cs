namespace DalvoNo.Modules.Fournisseurs.Reclamations;

/// <summary>Portée d'une réclamation : toute la facture ou une seule ligne.</summary>
public enum ReclamationType
{
    Facture,
    Ligne,
}
