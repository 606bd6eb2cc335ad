/*
 * Keeps two context factories, one for the application database and one for the CHIFA Officine
 * database, and throws ArgumentNullException in the constructor if either is null, so the service
 * never holds a missing factory.
 */
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

public sealed partial class RattachementBeneficiairesService : IRattachementBeneficiairesService
{
    private readonly Func<AppDbContext> _db;
    private readonly Func<ChifaOfficineContext> _chifa;

    public RattachementBeneficiairesService(
        Func<AppDbContext> dbContextFactory,
        Func<ChifaOfficineContext> chifaContextFactory)
    {
        _db = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _chifa = chifaContextFactory ?? throw new ArgumentNullException(nameof(chifaContextFactory));
    }
}
