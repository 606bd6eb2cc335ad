/*
 * Writes the lines validated on the mobile into an entry: the entry of an open inventory, an
 * existing regularisation, or a regularisation created on demand. The lines are checked first,
 * then the permission that fits the target, and the import itself runs through Idempotence keyed
 * by the operation id. The import resolves the entry, creates and validates each line through the
 * repository, marks it as counted when an inventory is open, and then recomputes the entry's
 * totals. Each step opens its own context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Mobile : écrit les lignes validées par le mobile dans la cible choisie —
/// l'inventaire ouvert ou une entrée de régularisation, existante ou créée à la demande.
/// L'opération n'est exécutée qu'une fois par identifiant d'opération.
/// </summary>
public class VignettesImporterHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    public VignettesImporterHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "vignettes.importer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty string is not valid JSON, so the serializer throws on a missing payload. The
        // ArgumentException covers a literal "null" payload.
        var demande = JsonSerializer.Deserialize<VignettesImporterRequest>(
                          requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour vignettes.importer.");

        // The line checks run before the permission check and reject the whole batch on the first
        // rule broken.
        if (demande.Lignes is not { Count: > 0 })
            throw new ErreurMetierException("aucune_ligne", "Aucune ligne à importer.");
        // Guid.Empty marks a line whose product the mobile has not chosen.
        if (demande.Lignes.Any(l => l.ProduitId == Guid.Empty))
            throw new ErreurMetierException("produit_non_resolu", "Choisissez le produit de chaque ligne.");
        if (demande.Lignes.Any(l => l.Qte <= 0))
            throw new ErreurMetierException("quantite_invalide", "Chaque ligne doit avoir une quantité positive.");

        // Permission selon la cible : Inventaires pour un inventaire,
        // RegularisationSetJournal pour une régularisation.
        switch (demande.TypeCible)
        {
            case "inventaire":
                await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "Inventaires", "Valider", ct, false);
                break;
            case "regularisation":
                // Adding to an existing regularisation needs Update, and creating one needs
                // Create.
                await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "RegularisationSetJournal",
                    demande.EntreeId is null ? "Create" : "Update", ct, false);
                break;
            default:
                throw new ErreurMetierException("cible_inconnue", "Cette entrée ne peut pas recevoir de vignettes.");
        }

        // The operation id, the method name and the employee are passed so that a repeated
        // operation id does not run the import again.
        return await idempotence.ExecuterUneFoisAsync<VignettesImportResultatDto>(
            requete.OperationId, Methode, (int?)requete.EmployeId,
            () => ImporterAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<VignettesImportResultatDto> ImporterAsync(
        VignettesImporterRequest demande, long? employeId, CancellationToken ct)
    {
        // Employé de la requête, pour toute la durée de l'import.
        using var ambiance = AmbianceEmploye.Definir(employeId is { } e ? (int?)e : null);

        var (entreeId, libelle, entete) = await ResoudreEntreeAsync(demande, ct);
        // The flag is computed once from the resolved header and applied to every new line.
        var prixHtSuitPrixVente = LigneEntreesViewModel.PrixHtSuitPrixVente(entete);

        var repository = new LigneEntreeRepository(() => dbFactory());
        foreach (var ligne in demande.Lignes)
        {
            var nouvelle = VignetteMaterializer.NouvelleLigne(
                entreeId, ligne.Qte, ligne.Lot, ligne.Expiration,
                ligne.Ppa, ligne.Shp, ligne.PrixVente, prixHtSuitPrixVente);
            nouvelle.ProduitId = ligne.ProduitId;

            var persistee = await repository.ValiderNouveauAsync(nouvelle);
            // Only a line persisted with a positive id is marked as counted.
            if (persistee?.Id > 0)
                await repository.MarquerCompteSiInventaireOuvertAsync(persistee.Id);
        }

        // Totals are recomputed once, from all lines of the entry stored in the database, not only
        // from the imported ones.
        await RecalculerTotauxAsync(entreeId, ct);

        return new VignettesImportResultatDto(entreeId, libelle, demande.Lignes.Count);
    }

    /// <summary>Inventaire ouvert, régularisation existante, ou nouvelle régularisation.</summary>
    private async Task<(int Id, string Libelle, EntreeSet Entete)> ResoudreEntreeAsync(
        VignettesImporterRequest demande, CancellationToken ct)
    {
        using var db = dbFactory();

        // A closed inventory and an unknown id both end in "inventaire_cloture".
        if (demande.TypeCible == "inventaire")
        {
            // Inventaire ouvert uniquement (non clôturé).
            var inventaire = await db.Set<InventairesSet>()
                .FirstOrDefaultAsync(i => i.Id == demande.InventaireId && i.DateCloture == null, ct)
                ?? throw new ErreurMetierException("inventaire_cloture", "Cet inventaire est clôturé — import impossible.");

            // Each inventory reuses its single entry, and a missing one is saved at once so that
            // its Id exists before lines refer to it.
            var entree = await db.Set<EntreeInventaireSet>()
                .FirstOrDefaultAsync(e => e.InventairesSetId == inventaire.Id, ct);
            if (entree is null)
            {
                entree = new EntreeInventaireSet
                {
                    InventairesSetId = inventaire.Id,
                    DateEntree = DateTime.Now
                };
                db.Add(entree);
                await db.SaveChangesAsync(ct);
            }
            return (entree.Id, $"Inventaire du {inventaire.DateOuverture:dd/MM/yyyy}", entree);
        }

        // Régularisation — existante ou créée.
        if (demande.EntreeId is { } id)
        {
            // The header is read untracked because it only supplies the id, the label and the
            // price setting.
            var entree = await db.Set<EntreeRegularisationSet>().AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == id, ct)
                ?? throw new ErreurMetierException("entree_introuvable",
                    "Cette régularisation n'existe plus.");
            return (entree.Id, $"Régularisation n° {entree.Id}", entree);
        }

        // The new regularisation is saved in its own context before any line is written, so that
        // its Id is known.
        var nouvelle = new EntreeRegularisationSet
        {
            DateEntree = DateTime.Now,
            Motif = "Import de vignettes (mobile)"
        };
        db.Add(nouvelle);
        await db.SaveChangesAsync(ct);
        return (nouvelle.Id, $"Régularisation n° {nouvelle.Id}", nouvelle);
    }

    private async Task RecalculerTotauxAsync(int entreeId, CancellationToken ct)
    {
        using var db = dbFactory();
        // FirstAsync throws if the entry no longer exists. The header is tracked so that
        // SaveChanges persists the new totals.
        var entete = await db.Set<EntreeSet>().FirstAsync(e => e.Id == entreeId, ct);
        var lignes = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.EntreeId == entreeId)
            .ToListAsync(ct);
        entete.UpdateTotals(lignes);
        await db.SaveChangesAsync(ct);
    }
}
