using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Etiquettes;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Partie « étiquettes » de l’écran « Entrées fournisseurs » : étiquettes-prix et
/// étiquettes code-barres (ligne, toutes les lignes, vrac).
/// </summary>
public partial class EntreeFournisseurJournalViewModel
{
    /// <summary>
    /// This prints price labels for every line of the receipt. The lines are reloaded from the
    /// repository rather than taken from the projected row.
    /// </summary>
    private async Task ImprimerEtiquettesActionAsync(EntreeFournisseurSet? entree)
    {
        if (entree is null)
        {
            return;
        }

        var lignes = await ((EntreeFournisseurRepository)_repository).GetLignesForEntreeAsync(entree.Id);
        // The caption gives the number, the supplier and the date as dd/MM/yyyy. A missing
        // supplier leaves an empty segment in the caption.
        EtiquettesLots.Ouvrir(_dialogService, _printPreviewService, lignes.ToArray(),
            $"{entree.Numero} · {entree.Fournisseur?.Nom} · {entree.DateEntree:dd/MM/yyyy}");
    }

    /// <summary>
    /// This async void wrapper is for command binding, and any argument that is not an
    /// EntreeFournisseurSet is ignored.
    /// </summary>
    private async void ImprimerEtiquettes(IPKable? entree)
    {
        await ImprimerEtiquettesActionAsync(entree as EntreeFournisseurSet);
    }

    /// <summary>
    /// Aperçu de l’étiquette code-barres de la ligne ciblée.
    /// </summary>
    public AppCommand<LigneEntreeSet?> PreviewBarecodeCommand { get; }

    /// <summary>
    /// Impression de l’étiquette code-barres de la ligne ciblée, sans aperçu.
    /// </summary>
    public AppCommand<LigneEntreeSet?> PrintBarecodeCommand { get; }

    /// <summary>
    /// Aperçu de l’étiquette code-barres vrac (<c>V</c> + <see cref="LigneEntreeSet.CodeBarre"/>)
    /// au <see cref="LigneEntreeSet.PrixVrac"/>.
    /// </summary>
    public AppCommand<LigneEntreeSet?> PreviewVracBarecodeCommand { get; }

    /// <summary>
    /// Impression de l’étiquette code-barres vrac (<c>V</c> +
    /// <see cref="LigneEntreeSet.CodeBarre"/>) au <see cref="LigneEntreeSet.PrixVrac"/>.
    /// </summary>
    public AppCommand<LigneEntreeSet?> PrintVracBarecodeCommand { get; }
}
