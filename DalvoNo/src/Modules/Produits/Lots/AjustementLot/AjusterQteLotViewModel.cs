using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Prism.Common;
using DalvoNo.Core.Base;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Core;
using DalvoNo.Models;
namespace DalvoNo.Modules.Produits.Lots.AjustementLot;

public class AjusterQteLotViewModel : BindableBase, IDialogAware
{
    // null en mode « ligne déjà connue » ;
    // instancié uniquement en mode recherche (« Ajuster le stock par lot »).
    public LigneEntreeMultiLevelSearchViewModel? RechercheLot { get; }

    private bool modeRecherche;
    public bool ModeRecherche
    {
        get => modeRecherche;
        private set => SetProperty(ref modeRecherche, value);
    }

    private int ligneEntreeSetId;
    private int depotSetId;   // dépôt du lot choisi — renvoyé au VM pour l'écriture

    // Vrai dès l'ouverture en mode ligne ; en mode recherche, passe à vrai à la sélection
    // d'un lot. Conditionne la validation de l'ajustement.
    private bool lotChoisi = true;
    public bool LotChoisi
    {
        get => lotChoisi;
        private set => SetProperty(ref lotChoisi, value);
    }

    private void OnLotChoisi(object? sender, DalvoNo.Core.Utils.SelectedItemEventArgs<LigneStockDto> e)
    {
        var v = e.SelectedItem;
        if (v == null) return;
        ligneEntreeSetId = v.Id;
        // When the selected row carries no depot (zero), the depot currently chosen in the search
        // is used, so the value sent back on validation always names a depot.
        depotSetId = v.DepotSetId != 0 ? v.DepotSetId : RechercheLot!.DepotSetId;
        NomCommercial = v.NomCommercial;
        LotAffichage = FormaterLot(v.Lot, v.Expiration);
        QteActuelle = v.Qte;
        NbrUnitesParConditionnement = v.NbrUnitesParConditionnement;
        // Resets the box/unit fields to the lot's current quantity, so switching lots never
        // carries over a quantity typed for the previous one.
        SemerQte(QteActuelle);
        LotChoisi = true;
        // SensAffichage also depends on QteActuelle, which raises no notification of its own, so
        // it is refreshed explicitly here.
        RaisePropertyChanged(nameof(SensAffichage));
    }

    private TypeAjustementStock mode;
    public TypeAjustementStock Mode
    {
        get => mode;
        set
        {
            if (SetProperty(ref mode, value))
            {
                RaisePropertyChanged(nameof(IsAjuster));
                Title = value == TypeAjustementStock.FauxStock
                    ? "Sortir un faux stock"
                    : "Ajuster la quantité du lot";
            }
        }
    }

    public bool IsAjuster => mode == TypeAjustementStock.AjusterQte;

    private string title = "Ajuster la quantité du lot";
    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private string? nomCommercial;
    public string? NomCommercial
    {
        get => nomCommercial;
        set => SetProperty(ref nomCommercial, value);
    }

    private string? lotAffichage;
    public string? LotAffichage
    {
        get => lotAffichage;
        set => SetProperty(ref lotAffichage, value);
    }

    private decimal qteActuelle;
    public decimal QteActuelle
    {
        get => qteActuelle;
        set => SetProperty(ref qteActuelle, value);
    }

    private decimal qte;   // quantité visée (ajuster) ou prélevée (faux stock), en boîtes (entier ou fractionnaire)
    public decimal Qte
    {
        get => qte;
        set
        {
            if (!SetProperty(ref qte, value)) return;
            RaisePropertyChanged(nameof(SensAffichage));
            RaisePropertyChanged(nameof(EstEntreeAjustement));
        }
    }

    // Conditionnement du produit (boîte = nb unités).
    private int nbrUnitesParConditionnement;
    public int NbrUnitesParConditionnement
    {
        get => nbrUnitesParConditionnement;
        set
        {
            if (SetProperty(ref nbrUnitesParConditionnement, value))
            {
                RaisePropertyChanged(nameof(VracDisponible));
                RaisePropertyChanged(nameof(VracIndisponible));
            }
        }
    }

    public bool VracDisponible => QteVrac.EstPossible(NbrUnitesParConditionnement);
    public bool VracIndisponible => !VracDisponible;

    // Composantes séparées : nombre de boîtes, et reste en unités.
    private decimal qteBoites;
    public decimal QteBoites
    {
        get => qteBoites;
        // Either component changing recomputes Qte from both, so Qte stays the single value that
        // validation and the result use.
        set { if (SetProperty(ref qteBoites, value)) RecomposerQte(); }
    }

    private decimal qteUnites;
    public decimal QteUnites
    {
        get => qteUnites;
        set { if (SetProperty(ref qteUnites, value)) RecomposerQte(); }
    }

    /// <summary>
    /// Qte is the canonical value in boxes, possibly fractional; the two components are only its
    /// split for input.
    /// </summary>
    private void RecomposerQte() =>
        // La valeur principale reste en boîtes (fractionnaire possible) ; les deux composantes
        // (boîtes + reste d'unités) en sont la décomposition.
        Qte = QteVrac.EnBoites(QteBoites, QteUnites, NbrUnitesParConditionnement);

    private string? motif;
    public string? Motif
    {
        get => motif;
        set => SetProperty(ref motif, value);
    }

    // Indicateur du sens de l'opération : sortie (stock diminue) ou entrée (stock augmente).
    // En mode faux stock, on prélève toujours en sortie ; l'utilisateur saisit la quantité.
    public string SensAffichage
    {
        get
        {
            if (Mode == TypeAjustementStock.FauxStock)
            {
                // An empty quantity in false-stock mode shows nothing rather than an error, since
                // the field starts at zero.
                if (Qte <= 0m) return "";
                return Qte > QteActuelle
                    ? $"Impossible : il ne reste que {Fmt(QteActuelle)} en stock."
                    : $"Sortie d'ajustement de {Fmt(Qte)} — stock restant : {Fmt(QteActuelle - Qte)}";
            }
            // Delta is signed: a target of 8 against a stock of 10 gives -2, shown as an
            // adjustment withdrawal from 10 to 8.
            var delta = Qte - QteActuelle;
            if (Qte < 0m) return "La quantité cible ne peut pas être négative.";
            if (delta == 0m) return "Aucun changement : le stock est déjà à cette quantité.";
            return delta < 0
                ? $"Sortie d'ajustement de {Fmt(delta)} — stock : {Fmt(QteActuelle)} → {Fmt(Qte)}"
                : $"Entrée d'ajustement de +{Fmt(delta)} — stock : {Fmt(QteActuelle)} → {Fmt(Qte)}";
        }
    }

    public string Fmt(decimal qteBoitesCanonique)
        => QteVrac.Afficher(qteBoitesCanonique, NbrUnitesParConditionnement);

    // Signale une ENTRÉE d'ajustement (qté saisie > qté actuelle) : l'UI la met en avertissement.
    // Mode ajustement seul.
    public bool EstEntreeAjustement => Mode == TypeAjustementStock.AjusterQte && Qte > QteActuelle;

    /// <summary>
    /// False stock requires 0 &lt; Qte &lt;= QteActuelle; adjustment requires a non-negative target
    /// that differs from the current stock. Nothing validates until a lot is chosen.
    /// </summary>
    private bool CanValider()
    {
        if (!LotChoisi) return false;
        return Mode == TypeAjustementStock.FauxStock
            ? Qte > 0m && Qte <= QteActuelle
            : Qte >= 0m && Qte != QteActuelle;
    }

    private void Valider()
    {
        var parameters = new DialogParameters
        {
            { "Qte", Qte },
            { "Motif", Motif ?? string.Empty },
            { "LigneEntreeSetId", ligneEntreeSetId },
            { "DepotSetId", depotSetId }
        };
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    public AppCommand ValiderCommand { get; }
    private AppCommand? closeCommand;
    public AppCommand CloseCommand => closeCommand ??= new AppCommand(
        () => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)))
    { ToolTip = "Ferme la fenêtre sans modifier le stock" };

    public AjusterQteLotViewModel()
    {
        // Only Qte and LotChoisi are observed; Mode and QteActuelle are expected to be settled
        // before the user edits, otherwise CanExecute is not re-evaluated for them.
        ValiderCommand = (AppCommand)new AppCommand(Valider, CanValider)
            .ObservesProperty(() => Qte)
            .ObservesProperty(() => LotChoisi);
        ValiderCommand.Caption = "Valider";
        ValiderCommand.ToolTip = "Confirme l'ajustement de la quantité de ce lot";
    }

    // Mode recherche : aucune ligne n'est connue à l'avance ; l'utilisateur sélectionne un lot
    // pour fournir la ligne à ajuster, ce qui passe LotChoisi à true.
    public AjusterQteLotViewModel(LigneEntreeMultiLevelSearchViewModel rechercheLot)
        : this()
    {
        RechercheLot = rechercheLot;
        // On veut pouvoir « initialiser » un produit encore sans aucun lot :
        // inclure les lignes à Qte 0. Dépôt par défaut : le dépôt principal.
        RechercheLot.InclureLotsSansStock = true;
        RechercheLot.DepotSetId = DepotsCache.PrincipalId;
        // The handler is removed in OnDialogClosed so the search view model does not keep this
        // dialog alive after it closes.
        RechercheLot.TL2SelectedItemEvent += OnLotChoisi;
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
        if (RechercheLot != null)
            RechercheLot.TL2SelectedItemEvent -= OnLotChoisi;
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Mode is applied first because the seeding at the end depends on it, and Title is derived
        // from it.
        if (parameters.TryGetValue<TypeAjustementStock>("Mode", out var m)) Mode = m;
        if (parameters.TryGetValue<string>("NomCommercial", out var nom)) NomCommercial = nom;
        if (parameters.TryGetValue<decimal>("QteActuelle", out var q)) QteActuelle = q;
        // The packaging size must be known before SemerQte, which splits the quantity into boxes
        // and units with it.
        if (parameters.TryGetValue<int>("NbrUnitesParConditionnement", out var n)) NbrUnitesParConditionnement = n;

        parameters.TryGetValue<string>("Lot", out var lot);
        parameters.TryGetValue<DateTime?>("Expiration", out var exp);
        LotAffichage = FormaterLot(lot, exp);

        // Mode recherche : l'utilisateur choisira une ligne parmi les résultats de recherche.
        if (parameters.TryGetValue<bool>("Recherche", out var recherche) && recherche && RechercheLot != null)
        {
            ModeRecherche = true;
            // Blocks validation until OnLotChoisi supplies a line identifier.
            LotChoisi = false;
            Title = "Ajuster le stock";
        }

        // Pré-remplissage : qté actuelle en ajustement, 0 en faux stock.
        SemerQte(Mode == TypeAjustementStock.AjusterQte ? QteActuelle : 0m);
    }

    private static string FormaterLot(string? lot, DateTime? expiration)
    {
        var parties = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(lot)) parties.Add($"Lot {lot}");
        if (expiration.HasValue) parties.Add($"Exp. {expiration.Value:dd/MM/yyyy}");
        // Empty lot and no expiry yield an empty string; with both present the parts are joined by
        // a middle dot.
        return string.Join(" · ", parties);
    }

    // Initialise les composantes boîtes/unités depuis la quantité cible (entier ou fractionnaire).
    private void SemerQte(decimal initiale)
    {
        var (boites, unites) = QteVrac.Decomposer(initiale, NbrUnitesParConditionnement);
        // The backing fields are written directly so that RecomposerQte does not run with a
        // half-updated pair; Qte is set once at the end from the exact initial value.
        qteBoites = boites;
        qteUnites = unites;
        RaisePropertyChanged(nameof(QteBoites));
        RaisePropertyChanged(nameof(QteUnites));
        Qte = initiale;
    }
}
