/*
 * Handles the "vente.reimprimerTicket" agent method by reading a VenteDetailRequest from the
 * payload, requiring the JournalVentes/Create permission for the calling employee, and checking
 * that the id is a free sale. It then hands printing to TicketImpression and wraps the outcome in
 * a ReimpressionTicketDto.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Ticket de caisse d'une vente libre : réimpression uniquement.</summary>
public class VenteTicketHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly TicketImpression _tickets;

    public VenteTicketHandler(Func<AppDbContext> dbFactory, TicketImpression tickets)
    {
        _dbFactory = dbFactory;
        _tickets = tickets;
    }

    public string Methode => "vente.reimprimerTicket";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that deserializes to null ends here with an ArgumentException, before any
        // permission or database work.
        var req = JsonSerializer.Deserialize<VenteDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour vente.reimprimerTicket.");
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);
        using (var db = _dbFactory())
        {
            // The context is disposed before printing, and any id missing from SortieVenteLibreSet
            // stops with "vente_introuvable" without reaching the printer.
            bool vente = await db.Set<SortieVenteLibreSet>().AsNoTracking().AnyAsync(s => s.Id == req.VenteId, ct);
            if (!vente)
            {
                throw new ErreurMetierException("vente_introuvable",
                    "Seule une vente libre a un ticket de caisse.");
            }
        }
        // The printer's success flag and message are returned as they are, so a failed print is
        // reported in the DTO rather than thrown.
        var (ok, msg) = await _tickets.ImprimerVenteLibreAsync(req.VenteId, ct);
        return new ReimpressionTicketDto(ok, msg);
    }
}
