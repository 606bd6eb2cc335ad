/*
 * Serves "fichePaie.enregistrer": validates the period, picks Create or Update permission from the
 * request Id, then runs the save once per OperationId through Idempotence. The save copies the
 * submitted components onto a new or tracked payslip, rejects a second payslip for the same
 * employee and month, forces the totals to be recomputed, saves, and returns the projection with
 * the employee name.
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
/// <c>fichePaie.enregistrer</c> — crée (Id = 0) ou met à jour (Id &gt; 0) une fiche. Les totaux sont
/// recalculés côté serveur : le mobile envoie les composantes, pas le Brut ni le Net.
/// </summary>
public class FichePaieEnregistrerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    public FichePaieEnregistrerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "fichePaie.enregistrer";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        EnregistrerFichePaieRequest demande = JsonSerializer.Deserialize<EnregistrerFichePaieRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour fichePaie.enregistrer.");

        // Example: Mois 13 or Annee 1999 is rejected before any permission or database work.
        if (demande.Mois is < 1 or > 12 || demande.Annee is < 2000 or > 2100)
        {
            throw new ErreurMetierException("periode_paie_invalide",
                "Le mois doit être compris entre 1 et 12, et l'année être plausible.");
        }

        // Both a missing Id and 0 mean creation, and this choice also selects the permission
        // action.
        bool creation = demande.Id is null or 0;
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "FichesPaie",
            creation ? "Create" : "Update", ct);

        // The key is OperationId with Methode, and the caller's id is narrowed from long to int.
        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode,
            requete.EmployeId is long id ? (int)id : null,
            () => EnregistrerAsync(demande, creation, requete.EmployeId, ct), ct);
    }

    private async Task<FichePaieDto> EnregistrerAsync(EnregistrerFichePaieRequest demande,
        bool creation, long? employeId, CancellationToken ct)
    {
        using IDisposable __ = AmbianceEmploye.Definir(employeId is long e ? (int)e : null);
        await using AppDbContext db = dbFactory();

        // The target employee goes through PersonnelRh before any payslip is loaded or created.
        await PersonnelRh.ExigerEmployeAsync(db, demande.EmployeId, ct);

        FichePaieSet fiche;
        if (creation)
        {
            fiche = new FichePaieSet();
        }
        else
        {
            // Loaded with tracking, so the assignments below are written by SaveChangesAsync
            // without an Add.
            fiche = await db.FichesPaie.FirstOrDefaultAsync(f => f.Id == demande.Id, ct)
                ?? throw new ErreurMetierException("fiche_paie_introuvable",
                    "Cette fiche de paie n'existe plus — rechargez la liste.");
        }

        // The payslip's own row is excluded. A new one still has Id 0, so any existing row for
        // that employee and period counts as a duplicate.
        if (await db.FichesPaie.AsNoTracking().AnyAsync(f =>
            f.Id != fiche.Id && f.EmployeSetId == demande.EmployeId
            && f.Mois == demande.Mois && f.Annee == demande.Annee, ct))
        {
            throw new ErreurMetierException("fiche_paie_dupliquee",
                "Une fiche de paie existe déjà pour cet employé sur ce mois.");
        }

        // SalaireBrut, RetenueSS, SalaireNet and HeuresSup are not taken from the request.
        fiche.EmployeSetId = demande.EmployeId;
        fiche.Mois = demande.Mois;
        fiche.Annee = demande.Annee;
        fiche.SalaireDeBase = demande.SalaireDeBase;
        fiche.NbrHeuresSup50 = demande.NbrHeuresSup50;
        fiche.NbrHeuresSup75 = demande.NbrHeuresSup75;
        fiche.PrimeRisque = demande.PrimeRisque;
        fiche.PrimeCaisse = demande.PrimeCaisse;
        fiche.RetenueAbsence = demande.RetenueAbsence;
        fiche.Irg = demande.Irg;
        fiche.PrimePanier = demande.PrimePanier;
        fiche.PrimeTransport = demande.PrimeTransport;
        fiche.Avance = demande.Avance;

        RecalculerTotaux(fiche);

        if (creation)
        {
            // On update the tracked entity is already known to the context, so only a creation
            // needs Add.
            db.FichesPaie.Add(fiche);
        }
        await db.SaveChangesAsync(ct);

        // The name is read with a separate untracked query, and an unknown employee gives "".
        string nom = await db.Set<EmployeSet>().AsNoTracking()
            .Where(e => e.Id == fiche.EmployeSetId)
            .Select(e => e.Nom + " " + e.Prenom)
            .FirstOrDefaultAsync(ct) ?? "";

        return PaieProjection.Vers(fiche, nom.Trim());
    }

    /// <summary>
    /// Ré-affecte chaque composante deux fois (une valeur différente, puis la sienne) afin que
    /// l'entité recalcule ses totaux.
    /// </summary>
    private static void RecalculerTotaux(FichePaieSet fiche)
    {
        // Example: SalaireDeBase 2500 is set to 0 and then back to 2500, while a value of 0 goes
        // to 1 and then back to 0. Either way, the setter always receives a real change.
        Retoucher(fiche.SalaireDeBase, v => fiche.SalaireDeBase = v);
        Retoucher(fiche.Irg, v => fiche.Irg = v);
        Retoucher(fiche.PrimePanier, v => fiche.PrimePanier = v);
        Retoucher(fiche.PrimeTransport, v => fiche.PrimeTransport = v);
        Retoucher(fiche.Avance, v => fiche.Avance = v);

        void Retoucher(decimal valeur, Action<decimal> affecter)
        {
            affecter(valeur == 0 ? 1 : 0);
            affecter(valeur);
        }
    }
}
