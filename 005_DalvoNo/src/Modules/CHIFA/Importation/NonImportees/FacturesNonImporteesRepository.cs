using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

/// <summary>
/// Lit les factures CHIFA de la période et vérifie, dans la base de l'officine, lesquelles ont
/// déjà une vente.
///
/// Une facture ANNULÉE n'a pas à être importée : elle est exclue.
/// </summary>
public sealed class FacturesNonImporteesRepository
{
    /// <summary>
    /// These are factories, so each read can create its own short-lived context.
    /// </summary>
    private readonly Func<AppDbContext> _db;
    private readonly Func<ChifaOfficineContext> _chifa;

    public FacturesNonImporteesRepository(Func<AppDbContext> dbContextFactory,
                                          Func<ChifaOfficineContext> chifaContextFactory)
    {
        _db = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _chifa = chifaContextFactory ?? throw new ArgumentNullException(nameof(chifaContextFactory));
    }
}
