using System;
using DalvoNo.Models;
using Prism.Mvvm;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>Une ligne commande client.
/// Statut modifiable (passage En attente → Commandé quand on
/// appelle le grossiste).</summary>
public class CommandeClientEntry : BindableBase
{
    private StatutCommandeClient _statut;
    public int Id { get; set; }
    public Guid ProduitId { get; set; }
    public string NomProduit { get; set; }
    public string Client { get; set; }
    public string? Telephone { get; set; }
    public decimal Qte { get; set; }
    public DateTime DateDemande { get; set; }
    /// <summary>Prix d'achat du produit.</summary>
    public decimal PrixAchat { get; set; }
    /// <summary>Statut du flux commande client (EnAttente → Commande → Livre) mutable pour permettre
    /// passage manuel « j'ai appelé le grossiste · EnAttente → Commande ».</summary>
    public StatutCommandeClient Statut
    {
        get => _statut;
        set
        {
            // StatutLabel is computed from Statut, so it is only refreshed when SetProperty
            // reports a real change; setting the same value raises nothing.
            if (SetProperty(ref _statut, value))
                RaisePropertyChanged(nameof(StatutLabel));
        }
    }

    /// <summary>Libellé affiché du statut.</summary>
    public string StatutLabel => Statut switch
    {
        StatutCommandeClient.EnAttente => "En attente",
        StatutCommandeClient.Commande => "Commandé",
        StatutCommandeClient.Livre => "Livré",
        StatutCommandeClient.Annule => "Annulé",
        _ => Statut.ToString(),
    };
}
