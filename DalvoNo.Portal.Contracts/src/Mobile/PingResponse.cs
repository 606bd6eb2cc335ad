namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// <c>GET /api/mobile/ping</c> — vérification allégée de connexion agent → backend,
/// devenue la sonde de l'horloge d'officine. L'horloge de l'officine est
/// lue depuis <c>tb_Officine.HeureCouche</c>, avec le fuseau de l'officine
/// (<c>TimeZoneInfo.Local</c>) — pas depuis le registre du poste.
/// </summary>
public record PingResponse(
    string AgentVersion,

    /// <summary>
    /// DateTime — <c>tb_Officine.HeureCouche</c> : l'horloge que les mouvements
    /// stock/caisse portent déjà. C'est l'horloge qui fait foi. Le <c>Kind</c> porté
    /// est ce que rend le registre SQL Server (Unspecified) ; l'Agent l'interprète
    /// comme heure locale de l'officine (= <c>TimeZoneInfo.Local</c> Windows côté API,
    /// armé dans Program.cs).
    /// </summary>
    DateTime OfficineHeureUtc,
    string BaseDonnees);
