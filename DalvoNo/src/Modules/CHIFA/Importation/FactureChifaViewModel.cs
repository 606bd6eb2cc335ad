/*
 * Presents CHIFA invoices (Facture) for import, using each invoice's NumFact as its string key and
 * a search view model built from the context factory. Each loaded invoice is turned by
 * CurrentProjector into a FactureImportation with its detail lines flattened for display. A static
 * AppCommand, shared across instances, opens the importation view in the main tab region.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Principal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.CHIFA.Importation;

[SecureResource("FactureChifa")]
public class FactureChifaViewModel : EntityViewModel<Facture, string>
{
    /// <summary>
    /// The key selector passed to the base picks NumFact, so two invoices with the same NumFact
    /// share one key.
    /// </summary>
    public FactureChifaViewModel(FactureChifaRepository repository, Func<ChifaOfficineContext> context)
        : base(repository, f => f.NumFact, searchViewModel: new FactureChifaSearchViewModel(context))
    {
        // Id and NumFact both receive NumFact, so the displayed row and the key stay aligned; the
        // medicine label joins NomCom and Dosage with a single space, so NomCom "A" and Dosage "B"
        // give "A B".
        CurrentProjector = f => new FactureImportation
        {
            Id = f.NumFact, NumFact = f.NumFact, DateFact = f.DateFact, Etat = f.Etat, NumBord = f.NumBord,
            MontOff = f.MontOff, MontAs = f.MontAs, MontFact = f.MontFact, NumAssure = f.NumAssure, RangAd = f.RangAd,
            CodeCentre = f.CodeCentre, Taux = f.Taux, CodeCentreAs = f.CodeCentreAs, DateFinDroitBenef = f.DateFinDroitBenef,
            Signature = f.Signature, Beneficiaire = f.Beneficiaire,
            DetailFacts = f.DetailFacts.Select(d => new LigneSortieChifaImportation
            {
                NumFact = d.NumFact, NumLot = d.NumLot, NumEnr = d.NumEnr, Qte = d.Qte, Ppa = d.Ppa, Mont = d.Mont,
                MontAs = d.MontAs, MontPharm = d.MontPharm, TarifRef = d.TarifRef, Remboursable = d.Remboursable, ApplicTr = d.ApplicTr,
                MedicamentDisplay = d.MedicamentNavigation.NomCom + " " + d.MedicamentNavigation.Dosage,
            }).ToList(),
        };
    }

    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/CarteChifa.png";
    public string Title => "Importation CHIFA";

    /// <summary>
    /// Returning null means this screen exposes no primary command.
    /// </summary>
    public ICommand? PrimaryCommand => null;
    public IEnumerable<ICommand>? SecondaryCommands { get; }

    /// <summary>
    /// Navigation goes through the UI dispatcher because the region manager must be used on the UI
    /// thread, whatever thread runs the command.
    /// </summary>
    private static async System.Threading.Tasks.Task AppCommandAction()
    {
        // The awaited task completes only after the navigation delegate has run on the UI thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(
            () => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ChifaImportationView")
        );
    }

    /// <summary>
    /// Static and shared by every instance, so the sidebar entry exists before any view model is
    /// created.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Importation CHIFA",
        Icon1Path = "pack://application:,,,/Ressources/Icons/FactureChifaSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/FactureChifaSidebar2.png",
        ToolTip = "Ouvre l'écran d'importation des factures CHIFA vers une vente"
    };
}
