/*
 * Builds the label-printing dialog state from the entry lines passed in, and closes it with only
 * the lots to print. OnDialogOpened turns each line into an EtiquetteLotItem with a default
 * quantity and links each item's quantity change to PublierTotaux. PublierTotaux refreshes the
 * total and the summary, which in turn re-enables ImprimerCommand. Imprimer closes with OK and the
 * chosen lots under LotsAImprimer; CloseCommand closes with Cancel and no parameters.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Etiquettes;

/// <summary>Composition des étiquettes d'un document : une quantité par lot, aucun réglage
/// d'impression (envoi direct).</summary>
public class ImprimerEtiquettesViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// EtiquettesLots.Ouvrir reads the result under the literal "LotsAImprimer", so the two strings
    /// must stay identical.
    /// </summary>
    public const string LotsAImprimer = "LotsAImprimer";

    private string? entete;
    private AppCommand? closeCommand;

    public string Title => "Imprimer les étiquettes";

    /// <summary>Fournisseur + N° de pièce, éditable.</summary>
    public string? Entete { get => entete; set => SetProperty(ref entete, value); }

    /// <summary>Lots du document, dans l'ordre des lignes reçues.</summary>
    public ObservableCollection<EtiquetteLotItem> Lots { get; } = new();

    /// <summary>
    /// Lots without a barcode are left out of the total even when their quantity is above zero.
    /// </summary>
    public int TotalEtiquettes => Lots.Where(l => l.Imprimable).Sum(l => l.QteAImprimer);

    public string Resume
    {
        get
        {
            var retenus = Lots.Count(l => l.Imprimable && l.QteAImprimer > 0);
            if (retenus == 0) return "Aucun lot retenu — mettez une quantité à au moins un lot.";
            var sansCode = Lots.Count(l => !l.Imprimable);
            var resume = $"{TotalEtiquettes} étiquette(s) pour {retenus} lot(s).";
            return sansCode > 0 ? $"{resume} {sansCode} lot(s) sans code-barre seront ignorés." : resume;
        }
    }

    public AppCommand ImprimerCommand { get; }

    public ImprimerEtiquettesViewModel()
    {
        // ObservesProperty re-evaluates CanExecute only when a change to TotalEtiquettes is
        // raised, which PublierTotaux does.
        ImprimerCommand = (AppCommand)new AppCommand(Imprimer, () => TotalEtiquettes > 0)
        {
            Caption = "Imprimer",
            ToolTip = "Envoie les étiquettes à l'imprimante",
        }.ObservesProperty(() => TotalEtiquettes);
    }

    private void PublierTotaux()
    {
        RaisePropertyChanged(nameof(TotalEtiquettes));
        RaisePropertyChanged(nameof(Resume));
    }

    private void Imprimer()
    {
        // Applies the same filter as Resume, so only counted lots are sent.
        var lots = Lots.Where(l => l.Imprimable && l.QteAImprimer > 0).ToList();
        if (lots.Count == 0) return;

        var parametres = new DialogParameters { { LotsAImprimer, lots } };
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parametres));
    }

    public AppCommand CloseCommand => closeCommand ??= new AppCommand(
        () => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)))
    {
        ToolTip = "Fermer sans rien imprimer",
    };

    public event Action<IDialogResult>? RequestClose;
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Entete = parameters.GetValue<string?>("Entete");
        var lignes = parameters.GetValue<IEnumerable<LigneEntreeSet>>("Lignes") ?? Array.Empty<LigneEntreeSet>();
        foreach (var l in lignes)
        {
            // The default quantity is the received quantity truncated, with a minimum of 1 (Qte
            // 2.7 gives 2, Qte 0.5 gives 1). A null barcode gives 0.
            var item = new EtiquetteLotItem
            {
                NomCommercial = l.NomCommercial,
                CodeBarre = l.CodeBarre,
                PrixVente = l.PrixVente,
                Expiration = l.Expiration,
                Lot = l.Lot,
                QteRecue = l.Qte,
                QteAImprimer = l.CodeBarre is null ? 0 : Math.Max(1, (int)l.Qte),
            };
            // This is hooked up after the initializer, so setting the default quantities triggers
            // no refresh. A single PublierTotaux call after the loop covers them all.
            item.QteChangee = PublierTotaux;
            Lots.Add(item);
        }
        PublierTotaux();
    }
}
