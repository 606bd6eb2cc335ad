/*
 * Answers the agent method "chifaBordereau.detail" by reading the request payload and loading one
 * bordereau header by IdBord, with counts of its invoices and CM invoices. It then lists the 200
 * most recent invoices sharing its NumBord, plus their total count. Null amounts become 0 and a
 * null duplicata flag becomes false in the returned DTO.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Détail d'un bordereau CHIFA : en-tête + 200 dernières factures du bordereau.
/// </summary>
public class ChifaBordereauDetailHandler : IAgentHandler
{
    private readonly ChifaDbFactory chifaDb;

    public ChifaBordereauDetailHandler(ChifaDbFactory chifaDb)
    {
        this.chifaDb = chifaDb;
    }

    public string Methode => "chifaBordereau.detail";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload becomes an empty string, which the deserializer rejects with its own
        // exception; a JSON null payload raises ArgumentException instead.
        ChifaBordereauDetailRequest req =
            JsonSerializer.Deserialize<ChifaBordereauDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour chifaBordereau.detail.");

        using ChifaOfficineContext bdd = chifaDb.Creer();

        // The projection runs in the database, so both counts come from one query without loading
        // the invoice collections.
        var b =
            await bdd.Set<Bordereau>().AsNoTracking()
                .Where(x => x.IdBord == req.IdBord)
                .Select(x => new
                {
                    x.IdBord, x.NumBord, x.CodeCentre, x.Etat, x.MontVir, x.Duplicata,
                    x.DateOuverture, x.DateCloture,
                    NbFactures = x.Factures.Count, NbFacturesCm = x.FactureCms.Count
                })
                .FirstOrDefaultAsync(ct);
        if (b == null)
        {
            // An unknown IdBord yields a null result; the null-forgiving operator only silences
            // the nullable warning.
            return null!;
        }

        // Invoices are matched by NumBord, not IdBord.
        IQueryable<Facture> factures = bdd.Set<Facture>().AsNoTracking().Where(f => f.NumBord == b.NumBord);
        // The total counts every matching invoice, so it can exceed the list: 350 invoices give a
        // total of 350 and a list of 200.
        int total = await factures.CountAsync(ct);
        var liste = await factures
            .OrderByDescending(f => f.DateFact)
            .Take(200)
            .Select(f => new
            {
                f.NumFact, f.DateFact, f.NumAssure,
                Beneficiaire = f.Beneficiaire != null ? f.Beneficiaire.Nom + " " + f.Beneficiaire.Prenom : null,
                f.MontFact, f.MontAs
            })
            .ToListAsync(ct);

        return new ChifaBordereauDetailDto(
            new ChifaBordereauJournalDto(b.IdBord, b.NumBord, b.CodeCentre,
                ChifaCodes.EtatBordereau(b.Etat), b.MontVir ?? 0, b.Duplicata ?? false,
                b.NbFactures, b.NbFacturesCm,
                ChifaCodes.DateReelle(b.DateOuverture), ChifaCodes.DateReelle(b.DateCloture)),
            liste.Select(f => new ChifaFactureBordereauDto(
                f.NumFact, f.DateFact, f.NumAssure, f.Beneficiaire, f.MontFact ?? 0, f.MontAs ?? 0)).ToList(),
            total);
    }
}
