using DalvoNo.Models;
namespace DalvoNo.Modules.Taches;

/// <summary>Base des veilleurs <b>par état</b> (rejets CNAS, ruptures, manquants) : toutes les alertes du même
/// état se FUSIONNENT en une tâche unique, tenue pour en attente tant que l'état dure, auto-résolue quand il se
/// vide. Le seuil de routage et les délais s'appliquent au GROUPE. La Consigne liste les objets ; le Compteur
/// porte leur nombre (la carte d'appui Tâches ouvre l'écran qui les montre).</summary>
public abstract class VeilleurGroupe : IVeilleurTaches
{
    public abstract string Type { get; }
    public abstract TimeSpan Cadence { get; }
    protected abstract string CleGroupe { get; }

    /// <summary>Compte l'état actuel (+ exemples à lister) ; 0 = groupe absent (auto-résolution).</summary>
    protected abstract Task<(int Nombre, List<string> Exemples)> CompterAsync(AppDbContext db,
        TacheRoutageSet routage, DateTime maintenant, CancellationToken ct);
    protected abstract SignalTache Signal(int nombre, string exemples, TacheRoutageSet routage, DateTime maintenant);

    /// <summary>Nombre minimal du groupe avant de prévenir le BOS — unité décidée par la FAMILLE d'objets du
    /// groupe (TypesTaches.SeuilEstUnNombre) : seuil en nombre d'objets pour les ruptures et manquants,
    /// globalisation systématique (≥ 1 objet) pour les rejets CNAS (le seuil' n'y est pas un nombre d'objets).</summary>
    public static int NombreMinimal(string type, TacheRoutageSet routage)
        => TypesTaches.Trouver(type).SeuilEstUnNombre ? Math.Max(1, routage.Seuil) : 1;

    protected virtual string Exemples(List<string> exemples, int total) => Liste(exemples, total);

    public async Task<DetectionTaches> DetecterAsync(AppDbContext db, TacheRoutageSet routage, DateTime maintenant,
        CancellationToken ct)
    {
        var d = new DetectionTaches();
        var (n, exemples) = await CompterAsync(db, routage, maintenant, ct);
        // Returning without validating any key lets the task resolve itself once the state is
        // empty.
        if (n <= 0) return d; // groupe absent : pas de clé validée, pas de signal → auto-résolution
        // The key is validated even under the threshold, so an existing task stays pending rather
        // than being resolved while the group is still non-empty.
        d.ClesValides.Add(CleGroupe);
        // With a count rule and Seuil 5, a group of 3 objects sends no signal but is still
        // considered present.
        if (n >= NombreMinimal(Type, routage))
            d.Signaux.Add(this.Signal(n, Exemples(exemples, n), routage, maintenant));
        return d;
    }

    /// <summary>
    /// An empty example list yields an empty string, so the consigne ends with no bullet list.
    /// Example: 15 examples and total 20 append "… et 5 autres".
    /// </summary>
    protected static string Liste(List<string> exemples, int total) => exemples.Count == 0
        ? "" : "\n• " + string.Join("\n• ", exemples)
            + (total > exemples.Count ? "\n… et " + CompteRenduTaches.Pluriel(total - exemples.Count, "autre", null) + "." : "");
}
