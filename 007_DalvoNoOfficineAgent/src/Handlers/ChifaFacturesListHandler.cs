using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Méthode <c>chifaFactures.list</c> : journal des factures CHIFA d'une période,
/// avec lignes facultatives. Cœur métier : <see cref="ChifaProjections"/> +
/// <see cref="ChifaDbFactory"/>.
/// </summary>
public class ChifaFacturesListHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<AppDbContext> _dbFactory;

    public ChifaFacturesListHandler(ChifaDbFactory chifaDb, Func<AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaFactures.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Missing parameters fall back to a default PeriodeJournalRequest instead of being
        // rejected.
        var req = requete.Params.GetPropertyOrDefault<PeriodeJournalRequest>() ?? new PeriodeJournalRequest();

        await using var db = _chifaDb.Creer();

        // Source factures : Factures s'il y a des lignes, sinon FacturesOld.
        var (typeTable, noms) = await ChifaProjections.RecupererNomsColonnesAsync(db, req.TypeTable, ct);
        string sql = ChifaProjections.ConstruireSqlFacturesPeriode(typeTable, noms);
        // Date bounds apply only when the table carries a date column; otherwise DateTime.MinValue
        // and MaxValue are passed so that the filter lets every row through.
        bool bornerParDate = typeTable == TypeTableChifa.Factures || noms.ColDate is not null || noms.ColDateModif is not null;
        var factures = await db.Factures
            .FromSqlRaw(sql,
                bornerParDate ? req.Du : DateTime.MinValue,
                bornerParDate ? req.Au : DateTime.MaxValue,
                (object?)(req.Beneficiaire?.NormaliserCode()) ?? DBNull.Value)
            .ToListAsync(ct);

        IReadOnlyDictionary<string, List<ChifaLigneFactureDto>>? lignesParFacture = null;
        if (req.AvecLignes && factures.Count > 0)
        {
            // Duplicate invoice numbers are removed, so the number of SQL parameters matches
            // numsFactures.Count.
            var numsFactures = factures.Select(f => f.NumFact).Distinct().ToList();
            // The Factures source reads its lines from the "Locking" line type; other sources pass
            // null.
            string? typeLignes = typeTable == TypeTableChifa.Factures ? "Locking" : null;
            string sqlLignes = ChifaProjections.ConstruireSqlLignesPour(typeLignes, numsFactures.Count);
            var lignes = await db.Lignes
                .FromSqlRaw(sqlLignes, numsFactures.Cast<object>().ToArray())
                .ToListAsync(ct);
            lignesParFacture = lignes
                .GroupBy(l => l.NumFact)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(l => new ChifaLigneFactureDto(
                            l.NumEnr, l.Produit, l.NumLot, l.Qte, l.Ppa,
                            l.Mont, l.MontAs ?? 0m, l.Remboursable, l.Posologie,
                            ChifaProjections.DureeEnJours(l.DureeTrait)))
                        .ToList());
        }

        // Téléphones mémorisés des bénéficiaires : requête séparée sur la base locale.
        var telephones = await TelephonesBeneficiaires.RechercherAsync(() => _dbFactory(), factures
            .Select(x => (x.NumAssure, x.RangAd)).Distinct());

        var items = factures.Select(x =>
        {
            telephones.TryGetValue(TelephonesBeneficiaires.Cle(x.NumAssure, x.RangAd), out var tel);
            var dto = ChifaProjections.VersDto(x) with
            {
                Lignes = req.AvecLignes && lignesParFacture is not null
                    ? lignesParFacture.GetValueOrDefault(x.NumFact) ?? new List<ChifaLigneFactureDto>()
                    : null
            };
            dto.Telephone = tel?.Numero;
            dto.TelephoneFamille = tel?.DeLaFamille;
            return dto;
        }).ToList();
        return items;
    }
}
