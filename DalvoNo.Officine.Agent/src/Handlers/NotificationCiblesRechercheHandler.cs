/*
 * Answers an autocomplete request for notification targets using only the local database. The JSON
 * payload is deserialized first, then the employee's read permission on notification configuration
 * is checked. The target type then picks either a product query or an insured-person query. Both
 * queries share a requested count clamped to 1–50 and a trimmed search text, and both return the
 * same DTO shape ordered by name. Any other target type yields an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Agrège l'autocomplete d'une cible de notification sur les données locales du poste.</summary>
/// <remarks>
/// Lit directement la DB locale (pas d'appel distant), avec un plafond de résultats. Contrôle de permission
/// sur l'employé de la requête (<see cref="AgentRequest.EmployeId"/>).
/// </remarks>
public class NotificationCiblesRechercheHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private const int PlafondDur = 50;

    public NotificationCiblesRechercheHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "notificationCibles.recherche";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null payload becomes an empty string, which makes the deserializer throw a
        // JsonException. A literal JSON null instead reaches the ArgumentException.
        RechercheCibleNotificationRequest demande = JsonSerializer.Deserialize<RechercheCibleNotificationRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour notificationCibles.recherche.");
        // Runs before any query, so a refused employee never touches the data.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "NotificationsConfiguration", "Read", ct);

        // Max 0 becomes 1, and Max 200 becomes 50.
        int max = Math.Clamp(demande.Max, 1, PlafondDur);
        // A whitespace-only search becomes "". The IsNullOrEmpty checks below then skip filtering
        // and return the first rows by name.
        string? q = demande.Q?.Trim();
        using AppDbContext db = _dbFactory();
        // The context is disposed only after the selected query has been awaited.
        return demande.TypeCible switch
        {
            TypeCibleNotificationMobile.Produit => await ProduitsAsync(db, q, max, ct),
            TypeCibleNotificationMobile.Assure => await AssuresAsync(db, q, max, ct),
            _ => new List<CibleProposeeDto>()
        };
    }

    private static async Task<List<CibleProposeeDto>> ProduitsAsync(AppDbContext db, string? q, int max, CancellationToken ct)
    {
        IQueryable<ProduitSet> requete = db.Set<ProduitSet>().AsNoTracking();
        // Case-insensitive match: the commercial name may contain the text anywhere, while the
        // barcode must start with it.
        if (!string.IsNullOrEmpty(q))
            requete = requete.Where(p => EF.Functions.ILike(p.NomCommercial, $"%{q}%")
                || (p.CodeBarre != null && EF.Functions.ILike(p.CodeBarre, $"{q}%")));
        // The product Id is sent as a string key, and a null name is sent as "".
        return await requete.OrderBy(p => p.NomCommercial).Take(max)
            .Select(p => new CibleProposeeDto(p.Id.ToString(), p.NomCommercial ?? "", p.CodeBarre))
            .ToListAsync(ct);
    }

    private static async Task<List<CibleProposeeDto>> AssuresAsync(AppDbContext db, string? q, int max, CancellationToken ct)
    {
        // Porteurs d'un NSS uniquement (cible notification = carte d'assuré).
        IQueryable<ClientSet> requete = db.Clients.AsNoTracking().Where(c => c.NSS != null && c.NSS != "");
        // Last or first name may contain the text, while the NSS must start with it.
        if (!string.IsNullOrEmpty(q))
            requete = requete.Where(c => EF.Functions.ILike(c.Nom ?? "", $"%{q}%") || EF.Functions.ILike(c.Prenom ?? "", $"%{q}%")
                || EF.Functions.ILike(c.NSS!, $"{q}%"));
        // The NSS is both key and detail. The label "Nom Prenom" is trimmed, so a missing first
        // name leaves only the last name.
        return await requete.OrderBy(c => c.Nom).ThenBy(c => c.Prenom).Take(max)
            .Select(c => new CibleProposeeDto(c.NSS!, $"{c.Nom ?? ""} {c.Prenom ?? ""}".Trim(), c.NSS))
            .ToListAsync(ct);
    }
}
