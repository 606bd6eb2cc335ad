/*
 * Handles the conge.enregistrer request. It reads the payload, rejects an end date earlier than
 * the start date, and checks the Create or Update permission on Conges. It then runs the save once
 * per operation id through Idempotence. The save loads or creates the leave and computes its
 * annual charge before and after the edit. It moves that charge between the holders' balances,
 * saves, and returns the leave together with the holder's updated balance.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// conge.enregistrer — crée ou modifie un congé RH puis rapporte le solde de
/// congés de l'employé.
///
/// Le congé est saisi comme une <b>période</b> ; son imputation annuelle est
/// retirée du solde de l'ancien titulaire et reportée sur le nouveau.
/// </summary>
public class CongeEnregistrerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Services.Idempotence _idempotence;

    public CongeEnregistrerHandler(Func<AppDbContext> dbFactory, Services.Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "conge.enregistrer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An absent payload becomes an empty string, which the serializer rejects with its own
        // exception, so this ArgumentException only covers a payload that is the JSON literal
        // null.
        var demande = JsonSerializer.Deserialize<EnregistrerCongeRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour conge.enregistrer.");

        // Equal dates pass, so a one-day leave is valid.
        if (demande.DateFin < demande.DateDebut)
            throw new ErreurMetierException("conge_dates_invalides",
                "La date de fin doit suivre la date de début.");

        // An Id of null or 0 means a new leave. The same flag picks the permission action and
        // decides whether the row is created or loaded.
        var creation = demande.Id is null or 0;
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Conges",
            creation ? "Create" : "Update", ct);

        // The permission check runs before the idempotence lookup, so a replayed operation is
        // still checked.
        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, requete.EmployeId is { } c ? (int)c : null,
            () => EnregistrerAsync(demande, creation, requete.EmployeId, ct), ct);
    }

    private async Task<CongeEnregistreDto> EnregistrerAsync(EnregistrerCongeRequest demande,
        bool creation, long? employeId, CancellationToken ct)
    {
        // The employee ambiance stays set for the whole save and is released when the method
        // returns.
        using var _ = Services.AmbianceEmploye.Definir(employeId is { } e ? (int)e : null);
        using var db = _dbFactory();
        // The target employee is checked before anything is changed.
        await PersonnelRh.ExigerEmployeAsync(db, demande.EmployeId, ct);

        var conge = creation
            ? new CongeSet()
            : await db.Conges.FirstOrDefaultAsync(c => c.Id == demande.Id, ct)
              ?? throw new ErreurMetierException("conge_introuvable", "Ce congé n'existe plus — rechargez la liste.");

        // Imputation sur le solde : l'ancien titulaire (avant modif) se
        // crédite, le nouveau se débite.
        var ancienImputation = creation ? 0m :
            PersonnelRh.ImputationAnnuelle(conge.Type, conge.DateDebut, conge.DateFin);
        // On creation, the old holder equals the new one and the old charge is 0, so the
        // same-holder branch applies and simply adds the new charge.
        var ancienTitulaire = creation ? demande.EmployeId : conge.EmployeSetId;

        conge.EmployeSetId = demande.EmployeId;
        conge.Type = PersonnelRh.VersTypeConge(demande.Type);
        conge.DateDebut = PersonnelRh.VersDateTime(demande.DateDebut);
        conge.DateFin = PersonnelRh.VersDateTime(demande.DateFin);
        conge.Motif = Personnel.Nettoyer(demande.Motif);

        // The new charge comes from the converted values now stored on the entity, not from the
        // raw request.
        var apres = PersonnelRh.ImputationAnnuelle(conge.Type, conge.DateDebut, conge.DateFin);
        if (creation) db.Conges.Add(conge);

        // For example, a leave charged 5 and moved from employee 3 to employee 7, with a new
        // charge of 6, passes -5 for employee 3 and 6 for employee 7. If it stays on employee 3,
        // it passes a single 1.
        if (ancienTitulaire != demande.EmployeId)
        {
            await PersonnelRh.ReporterSoldeAsync(db, ancienTitulaire, -ancienImputation, ct);
            await PersonnelRh.ReporterSoldeAsync(db, demande.EmployeId, apres, ct);
        }
        else
        {
            await PersonnelRh.ReporterSoldeAsync(db, demande.EmployeId, apres - ancienImputation, ct);
        }
        // A single save follows both the leave change and the balance adjustments.
        await db.SaveChangesAsync(ct);

        // The name is read without tracking and falls back to an empty string when no employee row
        // is found. Trimming removes the stray space left by an empty part.
        var nom = await db.Set<EmployeSet>().AsNoTracking().Where(e => e.Id == conge.EmployeSetId)
            .Select(e => e.Nom + " " + e.Prenom).FirstOrDefaultAsync(ct) ?? "";
        var dto = new CongeDto(conge.Id, conge.EmployeSetId, nom.Trim(),
            PersonnelRh.VersType(conge.Type), PersonnelRh.LibelleType(conge.Type),
            PersonnelRh.VersDateOnly(conge.DateDebut), PersonnelRh.VersDateOnly(conge.DateFin),
            conge.NombreDeJours, conge.Motif);
        // The balance is read after the save, so it reflects this change.
        var solde = await PersonnelRh.SoldeAsync(db, conge.EmployeSetId, ct);
        return new CongeEnregistreDto(dto, solde);
    }
}
