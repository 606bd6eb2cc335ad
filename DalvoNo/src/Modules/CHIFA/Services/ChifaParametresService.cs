/*
 * Reads the first settings row of the CHIFA Officine database and pushes its surcharge amounts and
 * rates into the shared ChifaRates values. RefreshAsync does this through the injected context
 * factory, while TestConnectionAsync does it with a connection string it is given.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

public sealed class ChifaParametresService : IChifaParametresService
{
    private readonly Func<ChifaOfficineContext> _contextFactory;

    public ChifaParametresService(Func<ChifaOfficineContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task RefreshAsync()
    {
        try
        {
            using var ctx = _contextFactory();
            var p = await ctx.Parametres.AsNoTracking().FirstOrDefaultAsync();
            // With no settings row, the rates stay untouched and LoadedFromChifa is not set.
            if (p is not null)
                ChifaRates.Update(p.MontMajFae, p.MontMajSub, p.TauxMajInfTr, p.TauxMajLocal);
        }
        catch
        {
            // Si la DB n'est pas reachable au démarrage, on garde les fallback en dur.
        }
    }

    public async Task<ChifaConnectionTestResult> TestConnectionAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return new() { Success = false, Message = "Chaîne de connexion vide." };

        try
        {
            // Builds a standalone PostgreSQL context from the given string, bypassing the injected
            // factory.
            var opts = new DbContextOptionsBuilder<ChifaOfficineContext>()
                .UseNpgsql(connectionString)
                .Options;
            using var ctx = new ChifaOfficineContext(opts);
            var p = await ctx.Parametres.AsNoTracking().FirstOrDefaultAsync();
            if (p is null)
                return new()
                {
                    Success = false,
                    Message = "Connexion établie mais aucune ligne Parametre trouvée.",
                };
            // A successful test also overwrites the shared rates, so testing a connection changes
            // the live values.
            ChifaRates.Update(p.MontMajFae, p.MontMajSub, p.TauxMajInfTr, p.TauxMajLocal);
            return new()
            {
                Success = true,
                Parametre = p,
                Message = $"Connecté — {p.NomPharmacie} (PS {p.CodePs}). " +
                    $"FAE={p.MontMajFae}, MajSub={p.MontMajSub}, " +
                    $"TauxLocal={p.TauxMajLocal}, TauxInfTR={p.TauxMajInfTr}.",
            };
        }
        catch (Exception ex)
        {
            // Errors are returned as a failed result with the exception message rather than
            // rethrown.
            return new() { Success = false, Message = "Échec : " + ex.Message };
        }
    }
}
