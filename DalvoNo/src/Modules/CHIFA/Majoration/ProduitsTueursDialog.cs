using System.Collections.Generic;
using System.Linq;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Ouverture de la fenêtre « Produits tueurs en agrément ».
///
/// <para>Paramètres :
/// <list type="bullet">
///   <item><c>codesAuPanier</c> — IReadOnlyCollection&lt;string&gt; : codeCnas des produits déjà présents
///         dans la liste de soumission. Permet d'indiquer « déjà au panier » par ligne.</item>
///   <item><c>probables</c> — IReadOnlyList&lt;TueurProbable&gt; : les tueurs prédits pour le patient.
///         Absent : une liste vide.</item>
/// </list>
/// </para>
/// </summary>
public static class ProduitsTueursDialog
{
    public static void Afficher(
        IDialogService dialogService,
        IReadOnlyCollection<string>? codesAuPanier,
        IReadOnlyList<TueurProbable>? probables = null)
    {
        // Null arguments become empty lists, so the dialog always receives both parameters.
        var parametres = new DialogParameters
        {
            { "codesAuPanier", codesAuPanier?.ToList() ?? new List<string>() },
            { "probables", probables?.ToList() ?? new List<TueurProbable>() }
        };
        // The dialog is opened modally in the "MessageBoxView" window; its result is ignored.
        dialogService.ShowDialog(nameof(ProduitsTueursDialogView), parametres, _ => {}, "MessageBoxView");
    }
}
