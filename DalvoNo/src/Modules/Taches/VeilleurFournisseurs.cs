using DalvoNo.Models;
namespace DalvoNo.Modules.Taches;

/// <summary>Facture fournisseur <b>en retard de paiement</b>, par lot cohérent : une
/// tâche par fournisseur dont au moins une facture est échue — soldes du prêt-à-payer
/// (SoldesFournisseurService.SoldesLignesAsync, la composition unique facture + ACTE_CREANCE, FIFO alignée sur
/// Echeances-Fournisseurs), lues en une passe. Complète la carte d'appui Échéancier
/// fournisseur : cocher la facture au prochain lot de règlement la quitte du lot.
/// La date d'échéance est celle fixée à la création de la facture (défaut : appliqué à la création).</summary>
public sealed class VeilleurFournisseurs : IVeilleurTaches
{
    public string Type => TypesTaches.FactureFournisseurEchue;
    public TimeSpan Cadence => TimeSpan.FromMinutes(30);

    public async Task<DetectionTaches> DetecterAsync(AppDbContext db, TacheRoutageSet routage, DateTime maintenant,
        CancellationToken ct)
    {
        var d = new DetectionTaches();
        // Passing null loads balances for every supplier in one pass; the null-supplier rows come
        // back too and are dropped in the loop below.
        var lignes = await new SoldesFournisseurService().SoldesLignesAsync(null, ct);
        // A line is overdue when something is still owed and its due date has passed, or it has no
        // due date at all (treated as due now).
        var echues = lignes
            .Where(l => l.Solde > 0 && (!l.DateEcheance.HasValue || l.DateEcheance <= maintenant))
            .GroupBy(l => l.FournisseurId).ToList();
        foreach (var g in echues)
        {
            // The "echeance-fnr/" key is only validated for real suppliers, so balances with no
            // supplier never produce or keep a task.
            if (g.Key is not Guid fid) continue; // « Sans fournisseur » (soldes manuels) : pas de tâche par groupe
            // Validating the key before building the signal keeps the existing task open while the
            // supplier still has overdue lines.
            d.ClesValides.Add("echeance-fnr/" + fid);
            int n = g.Count();
            decimal du = g.Sum(l => l.Solde);
            // Despite the name, Min picks the smallest lateness, i.e. the most recent overdue
            // line; a line without a due date counts from its operation date. Example: due dates 3
            // and 10 days ago give 3.
            decimal plusVieux = g.Min(l => (decimal)(maintenant.Date - (l.DateEcheance ?? (DateTime?)l.DateOperation).Value.Date).TotalDays);
            // The three oldest lines go into the preview; any further lines are counted in the
            // title and amount but not listed.
            var exemples = g.OrderBy(l => l.DateEcheance ?? l.DateOperation).Take(3)
                .Select(l => $"Facture {(string.IsNullOrEmpty(l.NumeroFacture) ? "—" : l.NumeroFacture)}"
                    + $" — {Fmt.Da(l.Solde)} de reste, échue depuis {(l.DateEcheance ?? l.DateOperation):dd/MM/yyyy}");
            d.Signaux.Add(new SignalTache
            {
                Cle = "echeance-fnr/" + fid,
                Titre = "Régler " + CompteRenduTaches.Pluriel(n, "facture", null) + " échue de " + g.First().NomFournisseur
                    + " — " + Fmt.Da(du),
                Consigne = "Ces factures fournisseur sont en retard de paiement. L'Échéancier fournisseur (lot de "
                    + "règlement) montre chaque facture en retard et leur reste dû. Cocher la facture "
                    + "TRAVERSE le lot saisi le prochain jour de règlement : date d'échéance repoussée"
                    + " de sa durée, la facture quitte le compte à rebours.\n" + string.Join("\n", exemples),
                ObjetType = "Ecran", ObjetId = "CreancesView",
                Compteur = LigneCommandeSet.Arrondi(du), Unite = "DA", Depuis = maintenant,
                Priorite = plusVieux > 0 ? 1 : 2,
            });
        }
        return d;
    }
}
