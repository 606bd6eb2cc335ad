using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
namespace DalvoNo.Modules.Taches;

/// <summary>Produits <b>manquants pour des clients</b> (instances) non encore commandés, fusionnés en une tâche
/// unique « Commander N produits attendus ». Le plus ancien d'abord. Le produit disparaît quand une commande
/// le couvre (ou quand il est automatiquement servi).</summary>
public class VeilleurManquants : VeilleurGroupe
{
    public override string Type => TypesTaches.ManquantClient;
    public override TimeSpan Cadence => TimeSpan.FromMinutes(5);
    protected override string CleGroupe => "manquants-clients";

    protected override async Task<(int, List<string>)> CompterAsync(AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        var q = db.ProduitsManquantsSets.AsNoTracking()
            .Where(m => !m.EstCommande && m.SortieVente.IsInstance && !m.SortieVente.IsInstanceReglee);
        int n = await q.CountAsync(ct);
        if (n == 0) return (0, []);
        // Oldest report first, so customers who have waited longest are listed at the top.
        var ex = await q.OrderBy(m => m.DateSignalement).Take(15)
            .Select(m => m.Produit.NomCommercial + " ×" + m.Qte).ToListAsync(ct);
        return (n, ex);
    }

    protected override SignalTache Signal(int n, string exemples, TacheRoutageSet routage, DateTime maintenant) => new()
    {
        Cle = CleGroupe,
        Titre = "Commander " + CompteRenduTaches.Pluriel(n, "produit attendu", "produits attendus") + " par des clients",
        Consigne = "Produits manquants d'instances, pas encore commandés : les passer en commande pour servir les clients." + exemples,
        ObjetType = "Ecran", ObjetId = "CentraleCommandesView", Compteur = n, Unite = "produits", Depuis = maintenant,
    };
}
