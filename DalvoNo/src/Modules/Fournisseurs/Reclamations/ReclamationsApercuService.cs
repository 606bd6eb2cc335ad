/*
 * Builds a read-only summary of the complaints recorded on one supplier entry. The summary has an
 * optional item for the complaint on the entry itself, followed by one item for each of its lines
 * that has complaint text, in line id order. Each call creates its own context from the factory,
 * runs two no-tracking projection queries and disposes the context when it finishes. Callers get
 * null in every case where there is nothing to show: a non-positive id, an unknown entry, no
 * items, or any exception.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Fournisseurs.Reclamations
{
    /// <summary>
    /// Service d'aperçu des réclamations d'une entrée fournisseur.
    /// Regroupe les réclamations saisies sur la facture et sur chaque ligne de l'entrée.
    /// </summary>
    public class ReclamationsApercuService
    {
        /// <summary>
        /// Called once for each ObtenirAsync call, and the context it returns is disposed by that
        /// call, so the factory must hand out a new context each time.
        /// </summary>
        private readonly Func<DbContext> _dbContextFactory;

        /// <summary>
        /// Constructeur du service d'aperçu des réclamations.
        /// </summary>
        /// <param name="dbContextFactory">Fabrique de contextes EF utilisée pour lire les réclamations de l'entrée.</param>
        public ReclamationsApercuService(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Construit l'aperçu des réclamations attachées à une entrée, ou null si l'entrée n'a aucune réclamation.
        /// </summary>
        public async Task<ReclamationApercu?> ObtenirAsync(int entreeId)
        {
            // Zero and negative ids return without opening a context.
            if (entreeId <= 0)
            {
                return null;
            }

            // The empty catch turns every exception into null, so callers cannot tell a failed
            // query apart from an entry with no complaints.
            try
            {
                using var dbContext = _dbContextFactory();

                var entreeInfo = await dbContext.Set<EntreeFournisseurSet>()
                    .AsNoTracking()
                    .Where(ef => ef.Id == entreeId)
                    .Select(ef => new
                    {
                        ef.Numero,
                        ef.DateEntree,
                        NomFournisseur = ef.Fournisseur != null ? ef.Fournisseur.Nom : null,
                        ef.Reclamation,
                        ef.QteReclamation,
                        ef.IsReclamationRegle
                    })
                    .FirstOrDefaultAsync();

                // The entry does not exist.
                if (entreeInfo == null)
                {
                    return null;
                }

                // Lignes disposant d'une réclamation, triées par identifiant.
                var lignes = await dbContext.Set<LigneEntreeSet>()
                    .AsNoTracking()
                    .Where(le => le.EntreeId == entreeId
                              && le.Reclamation != null
                              && le.Reclamation != "")
                    .OrderBy(le => le.Id)
                    .Select(le => new
                    {
                        le.Id,
                        NomProduit = le.Produit != null ? le.Produit.NomCommercial : null,
                        le.CodeBarre,
                        le.Reclamation,
                        le.QteReclamation,
                        le.IsReclamationRegle
                    })
                    .ToListAsync();

                var items = new List<ReclamationApercuItem>();

                // The entry-level complaint is kept only when its text is not blank, and it is
                // added first so it comes before the line items.
                if (!string.IsNullOrWhiteSpace(entreeInfo.Reclamation))
                {
                    items.Add(new ReclamationApercuItem
                    {
                        Portee = "Facture",
                        EstFacture = true,
                        Texte = entreeInfo.Reclamation,
                        Qte = entreeInfo.QteReclamation,
                        Reglee = entreeInfo.IsReclamationRegle
                    });
                }

                foreach (var ligne in lignes)
                {
                    items.Add(new ReclamationApercuItem
                    {
                        Portee = !string.IsNullOrWhiteSpace(ligne.NomProduit) ? ligne.NomProduit! : ligne.CodeBarre!,
                        EstFacture = false,
                        LigneId = ligne.Id,
                        Texte = ligne.Reclamation!,
                        Qte = ligne.QteReclamation,
                        Reglee = ligne.IsReclamationRegle
                    });
                }

                // This also returns null for an entry that exists but has no complaint text on the
                // invoice or on any of its lines.
                if (items.Count == 0)
                {
                    return null;
                }

                // Because items is never empty here, ToutRegle is true exactly when NbEnAttente is
                // 0. For example, three items with one settled give NbEnAttente 2 and ToutRegle
                // false.
                return new ReclamationApercu
                {
                    EntreeId = entreeId,
                    Numero = entreeInfo.Numero,
                    NomFournisseur = entreeInfo.NomFournisseur,
                    DateEntree = entreeInfo.DateEntree,
                    Items = items,
                    NbEnAttente = items.Count(i => !i.Reglee),
                    ToutRegle = items.All(i => i.Reglee)
                };
            }
            catch
            {
                return null;
            }
        }
    }
}
