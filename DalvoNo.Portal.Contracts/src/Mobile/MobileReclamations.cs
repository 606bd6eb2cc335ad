namespace DalvoNo.Portal.Contracts.Mobile;

// Repeats PorteeReclamation of Mobile/ReclamationsContracts.cs, which is kept (Entree/Ligne, used by the agent).
#if DOUBLON_HORS_BUILD
/// <summary>
/// Portée d'une réclamation : la FACTURE entière ou UN produit du bordereau.
/// </summary>
public enum PorteeReclamation
{
    /// <summary>
    /// Ligne targets a single product of the delivery note rather than the whole invoice.
    /// </summary>
    Facture,
    Ligne
}
#endif

/// <summary>Filtre de la liste des réclamations.</summary>
public enum FiltreReclamations
{
    /// <summary>
    /// Toutes is the default value of an unset filter.
    /// </summary>
    Toutes,
    EnAttente,
    Reglees,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    NonReglees = EnAttente,
}
