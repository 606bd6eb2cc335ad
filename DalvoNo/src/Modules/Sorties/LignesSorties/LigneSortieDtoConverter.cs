/*
 * Maps between the LigneSortieSet entity and LigneSortieDto: the forward direction reloads the
 * line from the database by its Id through the repository, while the reverse direction copies
 * fields into a new entity without any query.
 */
using System.Threading.Tasks;
using DalvoNo.Modules.Core.Converters;

namespace DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Models;

public class LigneSortieDtoConverter : IConverter<LigneSortieSet, LigneSortieDto>
{
    private LigneSortieRepository _ligneSortieRepository;
    public LigneSortieDtoConverter(LigneSortieRepository ligneSortieRepository) 
    {
        _ligneSortieRepository = ligneSortieRepository;
    }
    public async Task<LigneSortieDto> Convert(LigneSortieSet value)
    {
        return await _ligneSortieRepository.GetLigneSortieDtoById(value.Id);
    }

    public async Task<LigneSortieSet> ConvertBack(LigneSortieDto value)
    {
        // Produit and TotalVente are not copied back; the new entity receives only the
        // identifiers, Qte and PrixVente.
        var ligneSortie = new LigneSortieSet
        {
            Id = value.Id,
            LigneEntreesId = value.LigneEntreeId,
            SortieId = value.SortieId,
            Qte = value.Qte,
            PrixVente = value.PrixVente,
        };

        return ligneSortie;
    }
}
