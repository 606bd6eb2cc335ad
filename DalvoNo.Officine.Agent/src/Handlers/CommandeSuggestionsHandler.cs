/*
 * Reads the product type and the needs-only flag from the payload and turns the type into a
 * repository filter. It then builds suggestions with CommandeRepository and maps each line to
 * LigneSuggereeDto for the mobile app.
 */
using System.Text.Json;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// commande.suggestions (serveur) : calcule le panier d'achat suggéré
/// (CommandeRepository.BuildSuggestionsAsync, CentraleMappage) et le renvoie au mobile
/// sous forme de Portal.Contracts.Mobile.LigneSuggereeDto.
/// </summary>
public class CommandeSuggestionsHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "commande.suggestions";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null payload becomes an empty string, which the serializer rejects with a
        // JsonException before the ArgumentException check. That check covers a payload of JSON
        // null.
        var demande = JsonSerializer.Deserialize<SuggestionsRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour commande.suggestions.");

        var repo = new CommandeRepository(() => dbFactory());
        // ComptoirOnly maps to Parapharmacie and OfficinalOnly to Medicaments. Any other value,
        // including one outside the enum, maps to Tous.
        var filtre = demande.Type switch
        {
            TypeProduitCommande.ComptoirOnly => FiltreTypeProduit.Parapharmacie,
            TypeProduitCommande.OfficinalOnly => FiltreTypeProduit.Medicaments,
            _ => FiltreTypeProduit.Tous,
        };

        var lignes = await repo.BuildSuggestionsAsync(demande.BesoinsSeulement, filtre);
        // The bonus is converted by CentraleMappage.VersBonus from the last bonus type and value,
        // and the raw last value is also sent on its own.
        return lignes.Select(l => new LigneSuggereeDto(
            l.ProduitId, l.NomProduit, l.QteSuggere, l.QteStock, l.VelociteMensuelle, l.PrixAchat,
            l.JoursDeCouverture, l.FournisseurId, l.NomFournisseur,
            CentraleMappage.VersBonus(l.DernierTypeBonus, l.DernierValeurBonus),
            l.DernierValeurBonus, l.NbEquivalents, l.NbEquivalentsEnStock,
            l.QteStockDci, l.RotationDciMensuelle, l.DciLabel, l.EquivalentsKind, l.CodeDci,
            l.PrincepsLabel, l.NbEquivalentsMasques)).ToList();
    }
}
