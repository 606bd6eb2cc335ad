using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DalvoNo.Modules.Fournisseurs.Reclamations;

/// <summary>
/// Aperçu des réclamations d'une réception fournisseur, obtenu par
/// <see cref="ReclamationsApercuService"/>.
/// </summary>
public sealed class ReclamationApercu
{
    public int EntreeId { get; init; }
    public string Numero { get; init; }
    public string NomFournisseur { get; init; }
    public DateTime DateEntree { get; init; }
    /// <summary>
    /// This defaults to an empty list, so EstVide and Count never run into a null Items.
    /// </summary>
    public IReadOnlyList<ReclamationApercuItem> Items { get; init; } = Array.Empty<ReclamationApercuItem>();

    /// <summary>True quand la réception n'a aucune réclamation.</summary>
    public bool EstVide => Items.Count == 0;

    /// <summary>True quand toutes les réclamations sont réglées.</summary>
    public bool ToutRegle { get; init; }

    /// <summary>Nombre de réclamations en attente.</summary>
    public int NbEnAttente { get; init; }

    /// <summary>Le résumé court d'un coup d'œil : "Tout réglé" ou "N en attente".</summary>
    public string Synthese => NbEnAttente switch
    {
        0 => "Tout réglé",
        1 => "1 en attente",
        _ => $"{NbEnAttente} en attente"
    };
}

/// <summary>
/// One claim line on the hover card, already formatted for display.
/// </summary>
public sealed class ReclamationApercuItem
{
    /// <summary>Libellé de la portée.</summary>
    public string Portee { get; init; }
    /// <summary>
    /// True for a claim on the invoice rather than on a line; those are left out when the card is
    /// narrowed to one line.
    /// </summary>
    public bool EstFacture { get; init; }
    /// <summary>ID de la ligne concernée.</summary>
    public int LigneId { get; init; }
    public string Texte { get; init; }
    public decimal? Qte { get; init; }
    public bool Reglee { get; init; }

    /// <summary>"Qté 3" (vide quand la réclamation ne porte pas de quantité).</summary>
    public string QteAffichage => Qte is { } q ? $"Qté {q:0.##}" : string.Empty;

    /// <summary>"Réglée" ou "En attente".</summary>
    public string EtatAffichage => Reglee ? "Réglée" : "En attente";
}

/// <summary>
/// Une réclamation sur une réception fournisseur, avec son état de réglage.
/// </summary>
public class ReclamationEntry : INotifyPropertyChanged
{
    private bool _isReclamationRegle;

    public int EntreeId { get; set; }
    public int? LigneId { get; set; }
    public ReclamationType Type { get; set; }
    public DateTime DateEntree { get; set; }
    public string Numero { get; set; }
    public string NomFournisseur { get; set; }
    public string Employe { get; set; }
    public string Reclamation { get; set; }
    public decimal? QteReclamation { get; set; }
    public string Detail { get; set; }
    public ICommand ToggleRegleCommand { get; set; }
    /// <summary>Ouvre la réception dans le gestionnaire d'entrées.</summary>
    public ICommand OpenEntreeCommand { get; set; }

    public bool IsReclamationRegle
    {
        get => _isReclamationRegle;
        set
        {
            // The event is raised only on a real change, so setting the same value again does not
            // notify the bindings.
            if (_isReclamationRegle != value)
            {
                _isReclamationRegle = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
