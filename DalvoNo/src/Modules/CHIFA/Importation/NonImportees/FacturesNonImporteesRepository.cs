using Microsoft.EntityFrameworkCore;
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

    /// <summary>
    /// Bilan des <paramref name="periodeJours"/> derniers jours : factures CHIFA de la période,
    /// numéros de facture des ventes CHIFA de l'officine et bénéficiaires ayant une instance en
    /// attente. Une base injoignable donne un bilan qui le dit, sans liste.
    /// </summary>
    public async Task<BilanNonImportees> LireAsync(int periodeJours, DateTime maintenant, CancellationToken ct = default)
    {
        var depuis = maintenant.Date.AddDays(-periodeJours);

        List<FactureChifaApercu> factures;
        try
        {
            using var chifa = _chifa();
            factures = (await chifa.Factures.AsNoTracking()
                .Where(f => f.DateFact != null && f.DateFact >= depuis)
                .Select(f => new
                {
                    f.NumFact, f.DateFact, f.Etat, f.NumAssure, f.RangAd,
                    Nom = f.Beneficiaire != null ? f.Beneficiaire.Nom + " " + f.Beneficiaire.Prenom : null,
                    f.MontFact, f.MontOff, f.MontAs, NbLignes = f.DetailFacts.Count
                })
                .ToListAsync(ct))
                .Select(f => new FactureChifaApercu(f.NumFact, f.DateFact!.Value, f.Etat, f.NumAssure, f.RangAd,
                    f.Nom?.Trim(), f.MontFact ?? 0m, f.MontOff ?? 0m, f.MontAs ?? 0m, f.NbLignes))
                .ToList();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return new BilanNonImportees(EtatBilanNonImportees.BaseChifaInjoignable, [], [], depuis, maintenant, 0);
        }

        List<string> numeros;
        List<string> enInstance;
        try
        {
            using var db = _db();
            numeros = await db.SortieVenteChifaSets.AsNoTracking()
                .Where(s => s.NumeroFacture != null && s.NumeroFacture != "")
                .Select(s => s.NumeroFacture)
                .ToListAsync(ct);
            enInstance = (await db.SortieVenteChifaSets.AsNoTracking()
                .Where(s => s.IsInstance && !s.IsInstanceReglee && s.ClientSetId != null)
                .Join(db.Set<ClientSet>(), s => s.ClientSetId, c => c.Id, (s, c) => new { c.NSS, c.Rang })
                .ToListAsync(ct))
                .Select(c => FacturesNonImportees.CleBeneficiaire(c.NSS, c.Rang))
                .ToList();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return new BilanNonImportees(EtatBilanNonImportees.BaseOfficineInjoignable, [], [], depuis, maintenant, factures.Count);
        }

        return FacturesNonImportees.Calculer(factures, numeros, enInstance, depuis, maintenant);
    }
}
