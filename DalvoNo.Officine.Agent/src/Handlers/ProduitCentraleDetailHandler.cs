/*
 * Builds the mobile detail of one product for a given supplier, without writing anything. It first
 * resolves the supplier's name. It then rebuilds the order line through CommandeRepository and
 * loads the purchase history and seasonal rotation. The three results are flattened into a single
 * ProduitCentraleDetailDto.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Détail complet d'un produit Centrale pour le TPE mobile : reconstitution de la même <see cref="LigneCommandeSet"/>
/// que la commande fournisseur (<see cref="CommandeRepository.BuildLigneAsync"/>), puis
/// <see cref="CommandeRepository.GetAchatHistoriqueAsync"/> + <see cref="CommandeRepository.GetRotationSaisonniereAsync"/>.
/// </summary>
public class ProduitCentraleDetailHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public ProduitCentraleDetailHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "produit.centraleDetail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<ProduitCentraleDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour produit.centraleDetail.");

        string fournisseurNom;
        // This context is disposed before the repository calls, and the repository receives the
        // factory instead.
        using (var db = _dbFactory())
        {
            // An unknown supplier id gives an empty name instead of null, and the line is still
            // built with that empty name.
            fournisseurNom = await db.Set<FournisseurSet>().AsNoTracking()
                .Where(f => f.Id == demande.FournisseurId)
                .Select(f => f.Nom)
                .FirstOrDefaultAsync(ct) ?? "";
        }

        var repo = new CommandeRepository(() => _dbFactory());
        // No cancellation token is passed here, unlike the two calls that follow.
        var ligne = await repo.BuildLigneAsync(demande.ProduitId, demande.FournisseurId, fournisseurNom);

        // The history request passes 50 as its second argument, alongside the product id.
        var historique = await repo.GetAchatHistoriqueAsync(demande.ProduitId, 50, ct);
        var saisonniere = await repo.GetRotationSaisonniereAsync(demande.ProduitId, ct);

        // Several fields are renamed on copy: QteStock becomes Qte, VelociteMensuelle becomes
        // Rotation, and JoursDeCouverture becomes Jours. A null Equivalents list becomes an empty
        // list. Each history entry gets Bonus from CentraleMappage.VersBonus, built from its bonus
        // type and value, and also keeps the raw value in BonusValeur.
        return new ProduitCentraleDetailDto(
            ProduitId: ligne.ProduitId,
            Nom: ligne.NomProduit,
            Qte: ligne.QteStock,
            Rotation: ligne.VelociteMensuelle,
            Jours: ligne.JoursDeCouverture,
            Suggere: ligne.QteSuggere,
            PrixAchat: ligne.PrixAchat,
            DciLabel: ligne.DciLabel,
            EquivalentsKind: ligne.EquivalentsKind,
            QteStockDci: ligne.QteStockDci,
            RotationDciMensuelle: ligne.RotationDciMensuelle,
            Equivalents: (ligne.Equivalents ?? new List<EquivalentEntry>())
                .Select(e => new EquivalentDto(e.ProduitId, e.NomProduit, e.Fabricant, e.QteStock,
                    e.RotationMensuelle, e.QteACommander, e.TypeLabel)).ToList(),
            Historique: historique.Select(h => new AchatHistoDto(
                Date: h.Date,
                Fournisseur: h.Fournisseur,
                Qte: h.Qte,
                PrixAchat: h.PrixAchat,
                Bonus: CentraleMappage.VersBonus(h.TypeBonus, h.ValeurBonus),
                BonusValeur: h.ValeurBonus,
                IsLatest: h.IsLatest,
                EntreeId: h.EntreeId)).ToList(),
            Saisonniere: saisonniere.Select(s => new RotationSaisonDto(
                Saison: s.Saison,
                EstSaisonCourante: s.EstSaisonCourante,
                AnneeCourante: s.AnneeCourante,
                TotalUnites: s.TotalUnites,
                MoyenneMois: s.MoyenneMois,
                AnneePrecedente: s.AnneePrecedente,
                TotalPrecedent: s.TotalPrecedent,
                MoyenneMoisPrecedente: s.MoyenneMoisPrecedente)).ToList(),
            CodeDci: ligne.CodeDci,
            PrincepsLabel: ligne.PrincepsLabel,
            NbEquivalents: ligne.NbEquivalents,
            NbEquivalentsEnStock: ligne.NbEquivalentsEnStock,
            NbEquivalentsMasques: ligne.NbEquivalentsMasques);
    }
}
