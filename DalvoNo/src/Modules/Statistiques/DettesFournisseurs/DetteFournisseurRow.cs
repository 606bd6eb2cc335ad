using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.DettesFournisseurs
{
    /// <summary>Une ligne du tableau « Argent dû aux fournisseurs » : ce que l'officine doit à un fournisseur.</summary>
    public class DetteFournisseurRow
    {
        /// <summary>
        /// One-based position in the order GetDettesAsync returns, largest debt first.
        /// </summary>
        public int Rang { get; set; }
        public string Fournisseur { get; set; }
        /// <summary>Solde du compte fournisseur : ce que l'officine doit encore.</summary>
        public decimal Dette { get; set; }
        /// <summary>Cumul des achats chez ce fournisseur.</summary>
        public decimal TotalAchats { get; set; }
        /// <summary>Cumul des paiements à ce fournisseur.</summary>
        public decimal TotalPaye { get; set; }
        /// <summary>Part de cette dette dans le total des dettes fournisseurs (%).</summary>
        public double Pourcent { get; set; }
        /// <summary>Largeur (%) de la barre de progression.</summary>
        public double BarWidth { get; set; }

        /// <summary>Taux de règlement de ses achats, en %.</summary>
        public double PctPaye => TotalAchats > 0 ? (double)(TotalPaye / TotalAchats) * 100.0 : 0.0;

        public string DetteStr => $"{Dette:N2}";
        public string TotalAchatsStr => $"{TotalAchats:N2}";
        public string TotalPayeStr => $"{TotalPaye:N2}";
        public string PourcentStr => $"{Pourcent:0.##} %";
        public string PctPayeStr => $"{PctPaye:0.#} %";
    }

    /// <summary>
    /// Argent dû aux fournisseurs : le « compte fournisseur » que l'officine leur doit,
    /// classé du plus grand débiteur au plus petit.
    /// </summary>
    public class DettesFournisseursRepository
    {
        private readonly Func<AppDbContext> _factory;

        public DettesFournisseursRepository(Func<AppDbContext> dbContextFactory)
        {
            _factory = dbContextFactory ?? throw new System.ArgumentNullException(nameof(dbContextFactory));
        }

        /// <summary>
        /// Fournisseurs dont le compte présente un solde positif,
        /// classés du plus gros débiteur au plus petit.
        /// </summary>
        public async Task<List<DetteFournisseurRow>> GetDettesAsync(CancellationToken ct = default)
        {
            using var ctx = _factory();

            // Only strictly positive balances are loaded; suppliers with zero or credit balances
            // never appear in the report.
            var f = await ctx.Fournisseurs.AsNoTracking()
                .Where(x => x.Solde > 0)
                .Select(x => new { x.Nom, x.Solde, x.TotalAchats, x.TotalPayements })
                .OrderByDescending(x => x.Solde)
                .ToListAsync(ct);

            var rang = 1;
            // rang is captured and incremented inside the projection, so ranks follow the list
            // order from ToList after sorting, with the first row getting 1.
            return f.Select(r => new DetteFournisseurRow
                {
                    Rang = rang++,
                    Fournisseur = string.IsNullOrWhiteSpace(r.Nom) ? "—" : r.Nom,
                    Dette = r.Solde,
                    TotalAchats = r.TotalAchats,
                    TotalPaye = r.TotalPayements
                })
                .ToList();
        }
    }
}
