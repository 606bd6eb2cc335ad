using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;

/// <summary>
/// Demandes de réservation de la boutique en ligne, reçues par l'agent : lecture, changement
/// de statut (avec contrôle de l'état lu) et lien vers la vente qui les encaisse.
/// </summary>
public class CommandeBoutiqueEnLigneRepository
{
    private readonly Func<DbContext> _dbContextFactory;

    private static readonly JsonSerializerOptions JsonFil = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public CommandeBoutiqueEnLigneRepository(Func<DbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>Statuts d'où chaque statut peut être atteint par le traitement manuel.</summary>
    private static readonly Dictionary<StatutCommandeBoutiqueLocal, StatutCommandeBoutiqueLocal[]> Transitions = new()
    {
        [StatutCommandeBoutiqueLocal.Confirmee] = [StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Injoignable],
        [StatutCommandeBoutiqueLocal.Preparee] = [StatutCommandeBoutiqueLocal.Confirmee],
        [StatutCommandeBoutiqueLocal.Expediee] = [StatutCommandeBoutiqueLocal.Preparee],
        [StatutCommandeBoutiqueLocal.Injoignable] = [StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Confirmee, StatutCommandeBoutiqueLocal.Preparee],
        [StatutCommandeBoutiqueLocal.Annulee] = [StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Confirmee, StatutCommandeBoutiqueLocal.Preparee, StatutCommandeBoutiqueLocal.Expediee, StatutCommandeBoutiqueLocal.Injoignable],
    };

    /// <summary>Vrai si <paramref name="nouveau"/> peut suivre <paramref name="actuel"/>.</summary>
    public static bool TransitionPermise(StatutCommandeBoutiqueLocal actuel, StatutCommandeBoutiqueLocal nouveau) =>
        Transitions.TryGetValue(nouveau, out var depuis) && depuis.Contains(actuel);

    /// <summary>Les <paramref name="max"/> demandes les plus récentes.</summary>
    public async Task<List<CommandeBoutiqueEntranteSet>> GetDemandesAsync(int max)
    {
        using var db = _dbContextFactory();
        return await db.Set<CommandeBoutiqueEntranteSet>().AsNoTracking()
            .OrderByDescending(c => c.RecueLe)
            .Take(max)
            .ToListAsync();
    }

    /// <summary>Lignes JSON d'une demande ; vide si le JSON est absent ou illisible.</summary>
    public static List<LigneCommandeBoutique> DeserialiserLignes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<LigneCommandeBoutique>>(json, JsonFil) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Passe la demande de <paramref name="attendu"/> à <paramref name="nouveau"/>. Refuse (InvalidOperationException)
    /// une demande introuvable, déjà encaissée, dont le statut a changé depuis la lecture, une transition non permise,
    /// ou une annulation sans motif. Une annulation est mise en file pour le portail.
    /// </summary>
    public async Task ChangerStatutAsync(Guid commandeId, StatutCommandeBoutiqueLocal attendu, StatutCommandeBoutiqueLocal nouveau, string? motif = null)
    {
        using var db = _dbContextFactory();
        var commande = await db.Set<CommandeBoutiqueEntranteSet>().FirstOrDefaultAsync(c => c.Id == commandeId)
            ?? throw new InvalidOperationException("Demande introuvable.");
        if (commande.SortieVenteLibreSetId is not null)
            throw new InvalidOperationException($"La demande {commande.Numero} a déjà été encaissée.");
        if (commande.StatutLocal != attendu)
            throw new InvalidOperationException($"La demande {commande.Numero} a changé de statut entre-temps ({commande.StatutLocal}).");
        if (!TransitionPermise(attendu, nouveau))
            throw new InvalidOperationException($"La demande {commande.Numero} ne peut pas passer de {attendu} à {nouveau}.");
        if (nouveau == StatutCommandeBoutiqueLocal.Annulee && string.IsNullOrWhiteSpace(motif))
            throw new InvalidOperationException("Un motif est obligatoire pour annuler une demande.");

        commande.StatutLocal = nouveau;
        commande.ModifieLe = DateTime.Now;
        if (nouveau == StatutCommandeBoutiqueLocal.Annulee)
        {
            db.Set<BoutiqueOutboxSet>().Add(new BoutiqueOutboxSet
            {
                CommandeId = commandeId,
                TypeOperation = TypeOperationBoutique.Annulee,
                PayloadJson = JsonSerializer.Serialize(new { motif }, JsonFil),
            });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Lie la demande à la vente qui l'a encaissée et la marque finalisée ; refuse une demande
    /// introuvable ou déjà liée à une vente.
    /// </summary>
    public async Task MarquerLivreeApresEncaissementAsync(Guid commandeId, long sortieVenteLibreId)
    {
        using var db = _dbContextFactory();
        var commande = await db.Set<CommandeBoutiqueEntranteSet>().FirstOrDefaultAsync(c => c.Id == commandeId)
            ?? throw new InvalidOperationException("Demande introuvable.");
        if (commande.SortieVenteLibreSetId is not null)
            throw new InvalidOperationException(
                $"La demande {commande.Numero} est déjà liée à la vente n° {commande.SortieVenteLibreSetId}.");

        commande.SortieVenteLibreSetId = sortieVenteLibreId;
        commande.StatutLocal = StatutCommandeBoutiqueLocal.Finalisee;
        commande.ModifieLe = DateTime.Now;
        db.Set<BoutiqueOutboxSet>().Add(new BoutiqueOutboxSet
        {
            CommandeId = commandeId,
            TypeOperation = TypeOperationBoutique.Finalisee,
        });
        await db.SaveChangesAsync();
    }
}
