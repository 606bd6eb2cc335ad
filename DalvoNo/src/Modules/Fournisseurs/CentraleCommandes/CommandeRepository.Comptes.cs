using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Compte d'un grossiste : solde dû, prochaine échéance (échue ou non), montant échu, bons
    /// envoyés encore ouverts et délai de règlement.
    /// </summary>
    public sealed record CompteGrossiste(
        string? Nom,
        decimal Solde,
        DateTime? ProchaineEcheance,
        bool ADesFacturesEchues,
        decimal MontantEchu,
        decimal BonsEnCours,
        int DelaiReglementJours)
    {
        /// <summary>Montant exigé par le grossiste : son solde.</summary>
        public decimal SoldeChoisiExige => Solde;
    }

    public Task<CompteGrossiste> GetCompteGrossisteAsync(Guid fournisseurId, CancellationToken ct = default)
        => CompteGrossisteAsync(fournisseurId, ct);

    /// <summary>
    /// Bons envoyés pas encore rattachés à une facture (et pas plus vieux que
    /// <see cref="DelaiRelanceBonJours"/>) : (grossiste, date du bon, montant, délai d'échéance
    /// du grossiste en jours). Sans grossiste donné : tous.
    /// </summary>
    private static async Task<List<(Guid, DateTime, decimal, int)>> BonsAFacturerAsync(
        DbContext db, Guid? fournisseurId, CancellationToken ct)
    {
        var depuis = DateTime.Today.AddDays(-DelaiRelanceBonJours);
        var bons = await db.Set<CommandeSet>().AsNoTracking()
            .Where(c => c.Statut == CommandeStatut.Envoyee && c.EntreeFournisseurId == null && c.Date >= depuis
                        && (fournisseurId == null || c.FournisseurId == fournisseurId))
            .Select(c => new { c.FournisseurId, c.Date, c.TotalMontant, c.Fournisseur.DelaiEcheanceJours })
            .ToListAsync(ct);
        return bons.Select(b => (b.FournisseurId, b.Date, b.TotalMontant, b.DelaiEcheanceJours)).ToList();
    }
}
