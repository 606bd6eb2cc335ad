using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
namespace DalvoNo.Modules.Taches;

/// <summary>Produits en <b>rupture demandés ces 30 derniers jours</b>, fusionnés en une tâche unique
/// « Préparer la commande : N produits en rupture ». Classés par demande : les plus vendus d'abord. Le produit
/// disparaît du groupe (et la tâche se résout) dès qu'il est commandé et reçu, ou remis en stock.</summary>
public class VeilleurRuptures : VeilleurGroupe
{
    public override string Type => TypesTaches.RuptureProduit;
    public override TimeSpan Cadence => TimeSpan.FromMinutes(15);
    protected override string CleGroupe => "ruptures";

    protected override async Task<(int, List<string>)> CompterAsync(AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        // Stock at or below zero counts as a stock-out, but only for active, non-deleted products
        // sold in the last 30 days.
        var q = db.ProduitStats.AsNoTracking().Where(p => p.QteStockSnapshot <= 0
            && p.UnitesVendues30J > 0 && p.Produit.Actif && !p.Produit.IsDeleted);
        int n = await q.CountAsync(ct);
        if (n == 0) return (0, []);
        // Sorted by 30-day sales, so the most requested products head the list; only 15 names are
        // taken.
        var ex = await q.OrderByDescending(p => p.UnitesVendues30J).Take(15)
            .Select(p => p.Produit.NomCommercial).ToListAsync(ct);
        return (n, ex);
    }

    protected override SignalTache Signal(int n, string exemples, TacheRoutageSet routage, DateTime maintenant) => new()
    {
        Cle = CleGroupe,
        Titre = "Préparer la commande : " + CompteRenduTaches.Pluriel(n, "produit", null) + " en rupture",
        Consigne = "Produits à zéro qui se sont vendus ces 30 derniers jours — les plus demandés d'abord."
            + " Vérifier le rayon et les ajouter à la commande." + exemples,
        ObjetType = "Ecran", ObjetId = "CentraleCommandesView", Compteur = n, Unite = "produits", Depuis = maintenant,
    };
}
