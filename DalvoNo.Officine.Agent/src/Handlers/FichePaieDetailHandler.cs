/*
 * Serves the "fichePaie.detail" agent method by returning one payslip as a FichePaieDto. The
 * payload is deserialized and the caller's Read permission on FichesPaie is checked before a
 * context is opened. The payslip is then loaded untracked together with its employee, and its
 * figures are copied by PaieProjection, which the save handler reuses so both return the same
 * shape.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>fichePaie.detail</c> — retourne une fiche complète par id.
/// </summary>
public class FichePaieDetailHandler : IAgentHandler
{
    /// <summary>
    /// Each call yields a new context, so the permission check and the query each use their own
    /// context.
    /// </summary>
    private readonly Func<AppDbContext> dbFactory;

    public FichePaieDetailHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;

    public string Methode => "fichePaie.detail";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload of "null" deserializes to null and leads to the ArgumentException.
        FichePaieDetailRequest demande = JsonSerializer.Deserialize<FichePaieDetailRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour fichePaie.detail.");

        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "FichesPaie", "Read", ct);
        await using AppDbContext db = dbFactory();

        FichePaieSet fiche = await db.FichesPaie.AsNoTracking().Include(f => f.EmployeSet)
            .FirstOrDefaultAsync(f => f.Id == demande.FichePaieId, ct)
            ?? throw new ErreurMetierException("fiche_paie_introuvable", "Cette fiche de paie n'existe plus.");

        // With no linked employee both parts are null, so " " trims to "".
        string employe = (fiche.EmployeSet?.Nom + " " + fiche.EmployeSet?.Prenom).Trim();
        return PaieProjection.Vers(fiche, employe);
    }
}

/// <summary>
/// Projection d'une <see cref="FichePaieSet"/> sur ses montants de détail — partagé entre les
/// handlers de détail et d'enregistrement pour éviter la dérive.
/// </summary>
internal static class PaieProjection
{
    /// <summary>
    /// Arguments follow the positional order of FichePaieDto's constructor.
    /// </summary>
    internal static FichePaieDto Vers(FichePaieSet f, string? employe) => new(
        f.Id, f.EmployeSetId, employe, f.Mois, f.Annee,
        f.SalaireDeBase, f.NbrHeuresSup50, f.NbrHeuresSup75, f.HeuresSup,
        f.PrimeRisque, f.PrimeCaisse, f.PrimePanier, f.PrimeTransport,
        f.RetenueAbsence, f.Avance, f.SalaireBrut, f.RetenueSS, f.Irg, f.SalaireNet);
}
