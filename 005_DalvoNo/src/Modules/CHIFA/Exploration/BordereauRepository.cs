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
    /// Repository of Bordereau entities keyed by long, reading through a fresh context per call.
    /// </summary>
    public class BordereauRepository : Repository<Bordereau, long>
    {
        /// <summary>
        /// The factory is called per operation, so each method owns and disposes its context.
        /// </summary>
        public BordereauRepository(Func<ChifaOfficineContext> dbContextFactory)
            : base(dbContextFactory)
        {
        }

        /// <summary>
        /// Récupère les prestations d'un bordereau depuis la BD, puis injecte la table RAPPROCHEMENT pour les lignes disponibles
        /// </summary>
        public async Task<List<FactureReconEntry>> GetFacturesForReconciliationAsync(string numBord, CancellationToken ct = default)
        {
            // The context is disposed at the end of the method; returned entries are plain
            // objects, not tracked.
            using var context = CreateDbContext();

            // Récupère les prestations depuis la BD
            var prestations = await context.ChifaPrestations
                .Where(p => p.NumBordereau == numBord)
                .OrderByDescending(p => p.DateSoins)
                .ThenByDescending(p => p.NumFactu)
                .ToListAsync(ct);

            // Convertir en FactureReconEntry avec les données de CENTRE
            var facturesRecon = new List<FactureReconEntry>();
            // The CENTRE query depends only on numBord, so every invoice gets the same first
            // CENTRE row; it is re-run once per prestation.
            foreach (var prest in prestations)
            {
                // Joindre CENTRE pour récupérer les données supplémentaires (NomBenef, Sexe, DateRef)
                var centre = await context.ChifaCentres
                    .Where(c => c.NumBordereau == numBord)
                    .FirstOrDefaultAsync(ct);

                // DateSoins null becomes DateOnly.MinValue; a non-numeric NumAssure becomes null
                // rather than failing.
                facturesRecon.Add(new FactureReconEntry
                {
                    // Données de PRESTATIONS1
                    NumFact = prest.NumFactu?.ToString(),
                    NumAssure = long.TryParse(prest.NumAssure, out var numAssure) ? numAssure : null,
                    BeneficiaireNom = centre?.NomBenef ?? prest.NumAssure,
                    DateFact = prest.DateSoins ?? DateOnly.MinValue,
                    MontOff = prest.MontOff,
                    MontMaj = prest.MontMaj,
                    MontMajFae = prest.MontMajFae,
                    IsMutuellement = prest.IsMutuellement,

                    // Données de CENTRE (qualité de service)
                    Sexe = centre?.Sexe,
                    DateNaissance = centre?.DateNaissance,

                    // Fallbacks depuis CENTRE si PRESTATIONS1 est NULL
                    FallbackBeneficiaireNom = centre?.NomBenef,
                    FallbackAssure = centre?.Assure,
                    FallbackMontOff = centre?.MontOff,
                });
            }

            // Ajoute les données RAPPROCHEMENT si disponibles
            var rapproche = await context.ChifaBordereauRapprochement
                .Where(r => r.NumBord == numBord)
                .OrderBy(r => r.NumFacture)
                .ToListAsync(ct);

            // ToDictionary throws on duplicate invoice numbers, and on a null key if any
            // NumFacture is null.
            var rapprocheLookup = rapproche.ToDictionary(
                r => r.NumFacture?.ToString(),
                r => r
            );

            // Merge les données de rapprochement (date_REF, date_EFF)
            foreach (var facture in facturesRecon)
            {
                // Invoices with no reconciliation row keep DateRef and DateEff unset.
                if (facture.NumFact != null && rapprocheLookup.TryGetValue(facture.NumFact, out var recon))
                {
                    facture.DateRef = recon.DateRef;
                    facture.DateEff = recon.DateEff;
                }
            }

            // Ordered by care date then invoice number, both descending; empty if the batch has no
            // prestations.
            return facturesRecon;
        }
    }
}
