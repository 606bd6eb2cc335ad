using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Core;

/// <summary>Une demande de la boutique en ligne telle que l'écran la montre, avec ses lignes et le motif saisi.</summary>
public class CommandeBoutiqueAffichage : BindableBase
{
    public CommandeBoutiqueEntranteSet Commande { get; init; } = null!;

    public List<LigneCommandeBoutique> Lignes { get; init; } = [];

    private string? _motifAnnulation;
    public string? MotifAnnulation
    {
        get => _motifAnnulation;
        set => SetProperty(ref _motifAnnulation, value);
    }

    private bool EnCours => Commande.SortieVenteLibreSetId is null
        && Commande.StatutLocal is not (StatutCommandeBoutiqueLocal.Annulee or StatutCommandeBoutiqueLocal.Finalisee or StatutCommandeBoutiqueLocal.Archivee);

    public bool PeutAnnuler => EnCours;

    public bool PeutEncaisser => EnCours;
}
