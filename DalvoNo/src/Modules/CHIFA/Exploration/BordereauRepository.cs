/*
 * Loads one bordereau's invoices for reconciliation with the CNAS payment journal. Each invoice is
 * projected into a FactureReconEntry that carries the beneficiary name and its drug lines, using a
 * context created for this call only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    /// <summary>
    /// The base Repository gets the context factory and uses long as the key type.
    /// </summary>
    public class BordereauRepository : Repository<Bordereau, long>
    {
        public BordereauRepository(Func<ChifaOfficineContext> dbContextFactory)
            : base(dbContextFactory)
        {
        }

        /// <summary>
        /// Factures CHIFA d'un bordereau (les plus récentes d'abord) avec le bénéficiaire et les
        /// médicaments joints, pour le rapprochement avec le journal de paiement CNAS.
        /// </summary>
        public async Task<List<FactureReconEntry>> GetFacturesForReconciliationAsync(string numBord, CancellationToken ct = default)
        {
            // The await stays inside the using scope, so the context is disposed only after
            // ToListAsync has read every row.
            using var context = _dbContextFactory();

            // Invoices match on exact NumBord equality, newest DateFact first, with ties broken by
            // NumFact descending. BordereauRejetAnalyse.Analyser re-sorts by status, so this order
            // does not carry into the analysis. BeneficiaireNom falls back to NumAssure when the
            // invoice has no beneficiary.
            return await context.Set<Facture>().AsNoTracking()
                .Where(f => f.NumBord == numBord)
                .OrderByDescending(f => f.DateFact)
                .ThenByDescending(f => f.NumFact)
                .Select(f => new FactureReconEntry
                {
                    NumFact = f.NumFact,
                    DateFact = f.DateFact,
                    NumAssure = f.NumAssure,
                    BeneficiaireNom = f.Beneficiaire != null ? (f.Beneficiaire.Nom + " " + f.Beneficiaire.Prenom).Trim() : f.NumAssure,
                    MontFact = f.MontFact,
                    MontAs = f.MontAs,
                    MontOff = f.MontOff,
                    MontMaj = f.MontMaj,
                    MontMajFae = f.MontMajFae,
                    Medicaments = f.DetailFacts.Select(d => new MedRejetLine
                    {
                        NumEnr = d.NumEnr,
                        Medicament = d.MedicamentNavigation.NomCom,
                        Qte = d.Qte,
                        Mont = d.Mont,
                        MontAs = d.MontAs,
                    }).ToList(),
                })
                .ToListAsync(ct);
        }
    }
}
