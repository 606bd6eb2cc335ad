namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Page d'offres accompagnée des compteurs de leur état.
/// </summary>
public record AdminOffreListeDto(AdminOffresCompteursDto Compteurs, AdminPage<AdminOffreResumeDto> Page);

/// <summary>
/// Compteurs de l'état d'actualité des offres.
/// </summary>
public record AdminOffresCompteursDto(
    int Toutes,
    int ARevoir,
    int Signalees,
    int EnLigne,
    int SignalementsNouveaux,
    int ProduitsAbsents);

/// <summary>
/// Ligne de la liste administrateur des offres.
/// Les drapeaux d'état restent aplatis :
/// c'est déjà une forme d'affichage, pas un état métier à reconstituer.
/// </summary>
public record AdminOffreResumeDto(
    int Id,
    string Grossiste,
    string Titre,
    AdminNatureOffre Nature,
    DateOnly DateDebut,
    DateOnly DateFin,
    int NbProduits,
    AdminStatutOffre Statut,
    bool Echue,
    bool Valable,
    string? ARevoir,
    string? SaisieAVerifier,
    string? Inhabituel,
    string? PanierAVerifier,
    string? MotifSiRetiree,
    int SignalementsNouveaux,
    bool SaisieGrossiste,
    bool EstVitrine);
