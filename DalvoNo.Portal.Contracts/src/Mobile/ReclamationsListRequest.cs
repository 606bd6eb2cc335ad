namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Parametres de la requete de liste des reclamations.
/// </summary>
/// <remarks>
/// <para><c>TaillePage</c> vaut <c>50</c> par defaut.</para>
/// <para>Filtres supplementaires transmis via <see cref="CriteresJson"/>.</para>
/// </remarks>
public record ReclamationsListRequest(
    FiltreReclamations Filtre = FiltreReclamations.EnAttente,
    DateOnly? Du = null,
    DateOnly? Au = null,
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    // Filtres avances serialises en JSON.
    string? CriteresJson = null);
