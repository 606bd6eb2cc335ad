using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ─── FICHES DE PAIE ───────────────────────────────────────────────────────────

/// <summary>Résumé d'une fiche de paie dans une liste.</summary>
public record FichePaieResumeDto(
    int     Id,
    int     EmployeId,
    string  EmployeNomComplet,
    int     Mois,
    int     Annee,
    decimal SalaireDeBase,
    decimal SalaireBrut,
    decimal RetenueSS,
    decimal SalaireNet);
