/*
 * Reads sale lines through a new DbContext obtained from the injected factory on each query. The
 * DTO query projects inside the database and pulls the product's commercial name through the
 * linked entry line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.LignesSorties;
public class LigneSortieRepository : Repository<LigneSortieSet>
{
    public LigneSortieRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

    public async Task<LigneSortieSet> GetFullLigneSortie()
    {

        // Returns a sale line with its entry line loaded, or null when the table is empty; there
        // is no filter or ordering.
        return await _dbContextFactory().Set<LigneSortieSet>()
            .Include("LigneEntreesSet")
            .FirstOrDefaultAsync()
            ;
    }

    public async Task<LigneSortieDto> GetLigneSortieDtoById(int id)
    {
        // This untracked projection yields null when no line has this Id, and the converter passes
        // that null on unchanged.
        var result = await _dbContextFactory().Set<LigneSortieSet>()
            .AsNoTracking()
            .Where(l => l.Id == id)
            .Select(l => new LigneSortieDto
            {
                Id = l.Id,
                LigneEntreeId = l.LigneEntreesId,
                SortieId = l.SortieId,
                PrixVente = l.PrixVente,
                Produit = l.LigneEntreesSet.Produit.NomCommercial,
                Qte = l.Qte,
                TotalVente = l.TotalVente
            })
            .FirstOrDefaultAsync();

        return result;
    }

}
