using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
namespace DalvoNo.Modules.Taches;

/// <summary>CHIFA ▸ Rejets : les factures <b>bloquées</b> (non corrigées) par un rejet CNAS, fusionnées en une
/// tâche unique « N rejets CHIFA à corriger ». Corriger le rejet et cocher Corrigée les libère : l'état groupe se
/// vide, la tâche se résout.</summary>
public class VeilleurRejets : VeilleurGroupe
{
    public override string Type => TypesTaches.RejetChifaACorriger;
    public override TimeSpan Cadence => TimeSpan.FromMinutes(10);
    protected override string CleGroupe => "rejets-chifa";

    protected override async Task<(int, List<string>)> CompterAsync(AppDbContext db, TacheRoutageSet routage,
        DateTime maintenant, CancellationToken ct)
    {
        // Only rejected, uncorrected invoices count; checking Corrigee is what removes a line from
        // the group.
        var q = db.SortieVenteChifaSets.AsNoTracking().Where(s => s.MotifRejet != null && !s.IsRejectionFixed);
        // The total comes from the full query, while at most 15 examples are listed; Liste reports
        // the rest as "autres".
        int n = await q.CountAsync(ct);
        if (n == 0) return (0, []);
        // The largest invoices are listed first, so the most money at stake is shown.
        var lignes = await q.OrderByDescending(s => s.TotalSortie).Take(15)
            .Select(s => new { s.NumeroFacture, s.MotifRejet, s.TotalSortie }).ToListAsync(ct);
        var ex = lignes
            .Select(s => $"Facture {s.NumeroFacture} (total facture {Fmt.Da(s.TotalSortie)})"
                + (s.MotifRejet != null ? " — " + s.MotifRejet : "")).ToList();
        return (n, ex);
    }

    protected override SignalTache Signal(int n, string exemples, TacheRoutageSet routage, DateTime maintenant) => new()
    {
        Cle = CleGroupe,
        Titre = "Corriger " + CompteRenduTaches.Pluriel(n, "rejet", null) + " CNAS",
        Consigne = "Ouvrir CHIFA ▸ Rejets, corriger chaque facture puis la marquer corrigée." + exemples,
        ObjetType = "Ecran", ObjetId = "RejetsChifaView", Priorite = 1, Compteur = n, Unite = "rejets", Depuis = maintenant,
    };
}
