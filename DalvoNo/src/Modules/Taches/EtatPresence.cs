namespace DalvoNo.Modules.Taches;

/// <summary>Présence d'un collaborateur vue par l'équipe et le suivi.</summary>
public enum EtatPresence
{
    Absent,
    /// <summary>Dans ses horaires, sans signe de présence.</summary>
    EnPoste,
    /// <summary>A signalé sa présence.</summary>
    Present,
    EnConge,
}
