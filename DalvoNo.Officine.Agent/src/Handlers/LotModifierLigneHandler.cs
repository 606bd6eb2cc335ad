/*
 * Corrects the sale price and unit-sale settings of an already recorded entry line for an agent
 * request. Prices are validated and the Lots/ModifierLigne permission is checked before the change
 * is passed to Idempotence.ExecuterUneFoisAsync, keyed by operation id, method name and employee.
 * The change loads the line and refuses it if its entry is closed. It can move the line to the
 * product found by a scanned barcode, and it refuses unit sale for products that cannot be
 * unpacked. It then updates the prices, saves once and returns the product name with the new
 * values.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// lot.modifierLigne : modifie le prix de vente d'une ligne d'entrée déjà
///  enregistrée — corrige une erreur de reçue. Le mode d'entrée ne bouge
///  jamais ici. Soumis à la permission Lots / ModifierLigne.
/// </summary>
public class LotModifierLigneHandler : IAgentHandler
{
    /// <summary>
    /// Factory rather than a shared context: each ModifierAsync call creates and disposes its own
    /// AppDbContext.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public LotModifierLigneHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    /// <summary>
    /// Also passed to the idempotence call as part of its key.
    /// </summary>
    public string Methode => "lot.modifierLigne";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A literal null payload deserializes to null and is turned into an ArgumentException.
        var demande = JsonSerializer.Deserialize<ModifierLigneEntreeRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour lot.modifierLigne.");

        // Price checks run before the permission check and any database access.
        if (demande.PrixVente <= 0m)
        {
            throw new ErreurMetierException("prix_invalide",
                "Le prix de vente doit être supérieur à zéro.");
        }

        // PrixVrac is only checked when IsVrac is set; otherwise it is ignored and later stored as
        // 0.
        if (demande.IsVrac && demande.PrixVrac <= 0m)
        {
            throw new ErreurMetierException("prix_vrac_invalide",
                "Le prix à l'unité doit être supérieur à zéro.");
        }

        await GardePermission.ExigerAsync(
            _dbFactory, requete.EmployeId, "Lots", "ModifierLigne", ct);

        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, (int?)requete.EmployeId,
            () => ModifierAsync(demande, requete.EmployeId, ct),
            ct);
    }

    async Task<LigneEntreeModifieeDto> ModifierAsync(
        ModifierLigneEntreeRequest demande, long? employeId, CancellationToken ct)
    {
        // The ambient employee stays in place until this method returns, covering every query and
        // the save.
        using var _ = AmbianceEmploye.Definir((int?)employeId);
        using var db = _dbFactory();

        var ligne = await db.Set<LigneEntreeSet>().FirstOrDefaultAsync(
            l => l.Id == demande.LigneEntreeId, ct)
            ?? throw new ErreurMetierException("lot_introuvable", "Ce lot n'existe plus.");

        // Garde : entree_cloturee quand l'entree est close
        var entreeCloturee = await db.Set<EntreeSet>().AnyAsync(
            e => e.Id == ligne.EntreeId && e.DateCloture != null, ct);

        if (entreeCloturee)
        {
            throw new ErreurMetierException("entree_cloturee",
                "Ce lot appartient à une entrée clôturée par l'administrateur.");
        }

        // If the product row is missing, this yields 0, which later counts as not unpackable.
        var nbrUnitesParConditionnement = await db.Set<ProduitSet>()
            .AsNoTracking()
            .Where(p => p.Id == ligne.ProduitId)
            .Select(p => p.NbrUnitesParConditionnement)
            .FirstOrDefaultAsync(ct);

        // codeBarreProduit : lu AVANT le garde déconditionnable
        // pour tester la nature du produit réellement porté par le code — le
        // ProduitId déjà sur la ligne ne suffit pas (un code lu écrase le
        // produit).
        var produitIdCible = (Guid?)null;

        if (!string.IsNullOrWhiteSpace(demande.CodeBarreProduit))
        {
            var code = demande.CodeBarreProduit.Trim();

            var cible = await db.Set<ProduitSet>()
                .AsNoTracking()
                .Where(p => p.CodeBarre == code)
                .Select(p => new { p.Id, NbrUnites = p.NbrUnitesParConditionnement })
                .FirstOrDefaultAsync(ct)
                ?? throw new ErreurMetierException("produit_inconnu",
                    $"Aucun produit du catalogue ne porte le code {code}.");

            // When the scanned code matches the current product, produitIdCible stays null, so the
            // returned flag reports only a real product change; the unit count still comes from
            // the scanned product.
            if (cible.Id != ligne.ProduitId)
            {
                ligne.ProduitId = cible.Id;
                produitIdCible = cible.Id;
            }

            nbrUnitesParConditionnement = cible.NbrUnites;
        }

        // Vente à l'unité fermée hors déconditionnable.
        if (demande.IsVrac && nbrUnitesParConditionnement <= 1)
        {
            // With NbrUnites = 1 (or 0), unit sale is refused; with 10, it is accepted.
            throw new ErreurMetierException("vrac_impossible",
                "Ce produit n'est pas déconditionnable : la vente à l'unité ne s'applique pas.");
        }

        ligne.IsVrac = demande.IsVrac;
        // Clearing PrixVrac keeps a non-unit line from carrying an old unit price.
        ligne.PrixVrac = demande.IsVrac ? demande.PrixVrac : 0m;

        // The cost fields are recomputed only when the sale price actually changes.
        if (ligne.PrixVente != demande.PrixVente)
        {
            // Separate untracked query tests the entry's type without loading it into the tracked
            // line.
            var surEntreeFournisseur = await db.Set<LigneEntreeSet>().AsNoTracking()
                .AnyAsync(l => l.Id == ligne.Id && l.Entree is EntreeFournisseurSet, ct);

            ligne.PrixVente = demande.PrixVente;

            if (surEntreeFournisseur)
            {
                // Example: PrixVente 250.00 and Shp 12.345 give 237.655, which Math.Round rounds
                // to 237.66.
                ligne.Ppa = Math.Round(demande.PrixVente - ligne.Shp, 2);
            }
            else
            {
                // Corrige le prix HT de l'entrée transfert
                ligne.PrixHt = demande.PrixVente;
            }
        }

        // One save persists the product change, unit-sale fields and prices together.
        await db.SaveChangesAsync(ct);

        // Read after the save from ligne.ProduitId, so it names the reassigned product, or "" if
        // none is found.
        var nomProduit = await db.Set<ProduitSet>()
            .AsNoTracking()
            .Where(p => p.Id == ligne.ProduitId)
            .Select(p => p.NomCommercial)
            .FirstOrDefaultAsync(ct) ?? "";

        return new LigneEntreeModifieeDto(
            ligne.Id, nomProduit, ligne.PrixVente,
            ligne.IsVrac, ligne.PrixVrac, produitIdCible is not null);
    }
}
