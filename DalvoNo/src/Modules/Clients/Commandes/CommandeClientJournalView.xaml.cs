/*
 * Defines a flat, bindable row for the client-order journal and the tab that shows it. Each row
 * carries plain order fields, including display names for the creator and the modifier, and turns
 * the status into a French label. The view is a TabItem whose constructor only loads its XAML.
 */
using System.Windows.Controls;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Commandes;

/// <summary>
/// Une ligne du journal des commandes clients — DTO projeté, pas l'entité.
/// </summary>
public class CommandeClientJournalEntry : Prism.Mvvm.BindableBase, IPKable, IPKable<int>
{
    public int Id { get; set; }
    public Guid ProduitId { get; set; }
    public string? NomProduit { get; set; }
    public int? ClientSetId { get; set; }
    public string? NomClient { get; set; }
    public string? Telephone { get; set; }
    public decimal Qte { get; set; }
    public DateTime DateDemande { get; set; }
    public string? Commentaire { get; set; }
    public string? CreeParAffichage { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ModifieParAffichage { get; set; }
    public DateTime? LastModifiedAt { get; set; }

    private StatutCommandeClient _statut;
    public StatutCommandeClient Statut
    {
        get => _statut;
        set
        {
            // SetProperty returns false when the value is unchanged, so StatutLabel is raised
            // again only on a real change.
            if (SetProperty(ref _statut, value))
                RaisePropertyChanged(nameof(StatutLabel));
        }
    }

    /// <summary>
    /// Any status outside the four known ones falls back to the enum member's name.
    /// </summary>
    public string StatutLabel => Statut switch
    {
        StatutCommandeClient.EnAttente => "En attente",
        StatutCommandeClient.Commande => "Commandé",
        StatutCommandeClient.Livre => "Livré",
        StatutCommandeClient.Annule => "Annulé",
        _ => Statut.ToString()
    };

    /// <summary>
    /// Day first with 24-hour time; each '/' is replaced by the current culture's date separator.
    /// </summary>
    public string DateStr => DateDemande.ToString("dd/MM/yyyy HH:mm");
}

public partial class CommandeClientJournalView : TabItem
{
    public CommandeClientJournalView() => InitializeComponent();
}
