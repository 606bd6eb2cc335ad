/*
 * Builds and validates the sale lines of a CHIFA sale imported against one invoice, held in
 * FactureImportation, whose detail rows cap how many units each product may take. Stock picks
 * arrive through AddLigneSortie. It looks up the matching detail by CNAS code and sale price,
 * refuses a unit once the listed lines reach the detail's quantity, copies tariff and
 * reimbursement flags from the detail, and then either saves the line or appends it to
 * ProjectedEntities. Products that have no CNAS code go in as non-reimbursed lines with no cap.
 * UpdateLigneSortie applies the same cap to reimbursed lines before the base update, and
 * CurrentProjector flattens stored lines into display rows. Every change to ProjectedEntities, or
 * to a line in it, raises a property change for that collection so that bindings re-read it.
 */
#region Using Directives
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Core;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.MessageBoxViews;

using DalvoNo.Modules.Stock.LigneEntrees;
using System.Windows;
using System.Drawing.Drawing2D;
using System.Windows.Controls;
using DalvoNo.Modules.Lots;
using DalvoNo.Core.UI;

using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties;
using System.ComponentModel;
#endregion
namespace DalvoNo.Modules.CHIFA.Importation;

public class LigneSortieChifaImportationViewModel : LigneSortieViewModel<LigneSortieChifaSet>
{
    /// <summary>
    /// The invoice being imported. AddLigneSortie and reimbursed updates throw if it is null or has
    /// no DetailFacts, so it must be set before any line is added.
    /// </summary>
    private FactureImportation factureImportation;
    public FactureImportation FactureImportation
    {
        get { return factureImportation; }
        set { SetProperty(ref factureImportation, value); }
    }

    private readonly IDialogService _dialogService;

    #region Constructors

    public LigneSortieChifaImportationViewModel(Repository<LigneSortieChifaSet> repository,
                                       LigneStockMultiLevelSearchViewModel multiLevelSearchViewModel,
                                      DalvoNo.Modules.Stock.LigneEntrees.LigneEntreeRetourMultiLevelSearchViewModel retourMultiLevelSearchViewModel,
                                      IDialogService dialogService,
                                       IEventAggregator eventAggregator)
                                        : base(repository, multiLevelSearchViewModel, retourMultiLevelSearchViewModel, eventAggregator, dialogService)
    {
        _dialogService = dialogService;
        // Re-announces the collection itself as changed whenever items are added or removed, so
        // bindings that take the whole collection as a value run again.
        ProjectedEntities.CollectionChanged += ProjectedEntities_CollectionChanged;
        // With this false, AddLigneSortie and AjouterLigneNonRemboursee skip the immediate save
        // and only append the new line to ProjectedEntities, even when SortieSet already has an
        // Id.
        SaveIfSortieIdIsDefined = false;
        ParameterExpression ligneSortie = Expression.Parameter(typeof(LigneSortieChifaSet), "ligneSortie");
        // Copies each stored line into a new LigneSortieChifaSet. It flattens Produit (the
        // commercial name), Lot, Expiration, CodeBarre and ProduitId from its LigneEntreesSet and
        // carries the CHIFA amounts and flags over unchanged. CodeCNAS and DciId are read only
        // when the product is an SPMedicament; otherwise they become an empty string and 0.
        // Origine takes the supplier name for an EntreeFournisseurSet entry, the partner pharmacy
        // name for an EntreesEchangeRecuSet entry, and an empty string for any other entry type.
        CurrentProjector = Expression.Lambda<Func<LigneSortieChifaSet, IPKable<int>>>(
              Expression.MemberInit(
               Expression.New(typeof(LigneSortieChifaSet)),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Id"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_Id"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Qte"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_Qte"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_PrixVente"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_PrixVente"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_SortieId"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_SortieId"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_LigneEntreesId"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesId"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_PrixAchat"), Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_PrixAchat"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Produit"),
               Expression.Property(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Produit")), typeof(ProduitSet).GetMethod("get_NomCommercial"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Lot"), Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Lot"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Expiration"), Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Expiration"))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_CodeBarre"), Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_CodeBarre"))),
               Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_CodeCNAS"), Expression.Condition(Expression.TypeIs(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Produit")), typeof(SPMedicament)), Expression.Property(Expression.Convert(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Produit")), typeof(SPMedicament)), typeof(SPMedicament).GetMethod("get_CodeCNAS")), Expression.Constant("", typeof(string)))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_DciId"), Expression.Condition(Expression.TypeIs(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Produit")), typeof(SPMedicament)), Expression.Property(Expression.Convert(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Produit")), typeof(SPMedicament)), typeof(SPMedicament).GetMethod("get_DCIId")), Expression.Constant(0, typeof(int)))),
               Expression.Bind(typeof(LigneSortieSet).GetMethod("set_ProduitId"), Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_ProduitId"))),
               Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_IsRembourse"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_IsRembourse"))),
                Expression.Bind(typeof(LigneSortieSet).GetMethod("set_Origine"),
                Expression.Condition(Expression.TypeIs(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Entree")), typeof(EntreeFournisseurSet)),
                                                   Expression.Property(Expression.Property(Expression.Convert(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Entree")), typeof(EntreeFournisseurSet)), typeof(EntreeFournisseurSet).GetMethod("get_Fournisseur")), typeof(FournisseurSet).GetMethod("get_Nom")),
                                                    Expression.Condition(Expression.TypeIs(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Entree")), typeof(EntreesEchangeRecuSet)),
                                                   Expression.Property(Expression.Property(Expression.Convert(Expression.Property(Expression.Property(ligneSortie, typeof(LigneSortieSet).GetMethod("get_LigneEntreesSet")), typeof(LigneEntreeSet).GetMethod("get_Entree")), typeof(EntreesEchangeRecuSet)), typeof(EntreesEchangeRecuSet).GetMethod("get_PharmaciePartenaireSet")), typeof(PharmaciePartenaireSet).GetMethod("get_Nom")),
                                                   Expression.Constant("", typeof(string)))
                                                   )),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_TarifRef"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_TarifRef"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_ApplicTR"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_ApplicTR"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_IsLocal"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_IsLocal"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_IsMedic"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_IsMedic"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_IsSubstitue"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_IsSubstitue"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_NumEnrPrescrit"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_NumEnrPrescrit"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_Taux"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_Taux"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_IsInfTR"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_IsInfTR"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_MontantPS"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_MontantPS"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_MtAssure"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_MtAssure"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_MajLocal"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_MajLocal"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_MajSub"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_MajSub"))),
                Expression.Bind(typeof(LigneSortieChifaSet).GetMethod("set_MajInfTR"), Expression.Property(ligneSortie, typeof(LigneSortieChifaSet).GetMethod("get_MajInfTR")))
             ), ligneSortie);
    }
    #endregion
    private void ProjectedEntities_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(ProjectedEntities));
    }
    /// <summary>
    /// Runs the base handling first, then re-announces ProjectedEntities, so a change to one line's
    /// own property also refreshes bindings on the whole collection.
    /// </summary>
    protected override void LigneSortiePorpertyChangedHandler(object? sender, PropertyChangedEventArgs e)
    {
        base.LigneSortiePorpertyChangedHandler(sender, e);
        RaisePropertyChanged(nameof(ProjectedEntities));
    }
    /// <summary>
    /// Guards the base update for reimbursed lines. One more unit is allowed only while the units
    /// already listed for the same CNAS code and price stay below the invoice detail's quantity.
    /// Non-reimbursed lines go straight to the base update.
    /// </summary>
    protected override void UpdateLigneSortie(LigneSortieChifaSet ligneSortie)
    {
        //A reimbursed line may not exceed the quantity of its invoice detail
        if (ligneSortie.IsRembourse!)
        {
            if (FactureImportation == null)
                throw new ArgumentNullException("FactureImportation is null");
            if (FactureImportation.DetailFacts == null)
                throw new ArgumentNullException("DetailFacts is null");
            if (FactureImportation.DetailFacts.Count == 0)
                throw new Exception("DetailFacts is empty");
            // Total quantity already projected for this CNAS code and sale price, including the
            // line being updated if it is in ProjectedEntities.
            var sum = ProjectedEntities.OfType<LigneSortieChifaSet>().Where(l => l.CodeCNAS == ligneSortie.CodeCNAS
                                                                                && l.PrixVente == ligneSortie.PrixVente).Sum(l => l.Qte);
            // The detail is matched on NumEnr against CodeCNAS and on Ppa against PrixVente, the
            // same pair that AddLigneSortie uses.
            var quantity = FactureImportation.DetailFacts.FirstOrDefault(l => l.NumEnr == ligneSortie.CodeCNAS
                                     && l.Ppa == ligneSortie.PrixVente)!.Qte;
            // For example, with detail Qte 3 and 2 units listed, 3 > 3 is false and the update
            // proceeds; with 3 units listed, 4 > 3 and the update is refused.
            if (sum + 1m > quantity)
            {
                _dialogService.ShowMessage(ligneSortie.Produit + "\nLa quantité CHIFA est déjà atteinte.", "Information", null);
                // Returning here skips base.UpdateLigneSortie, so the base update does not run.
                return;
            }
        }
        base.UpdateLigneSortie(ligneSortie);
    }
    /// <summary>
    /// Starts a new line through NouveauCommand, then fills Entity from the picked stock row. A
    /// product found in the invoice details takes its reimbursement flag from the detail and is
    /// capped at the detail's quantity. A product absent from the details is accepted only when it
    /// has no CNAS code.
    /// </summary>
    public override void AddLigneSortie(LigneStockDto ligneStockDto)
    {
        //A line may not exceed the quantity of its invoice detail
        NouveauCommand.Execute();
        // These checks run after NouveauCommand, so the new-line command has already executed even
        // when the add then throws or is refused.
        if (FactureImportation == null)
            throw new ArgumentNullException("FactureImportation is null");
        if (FactureImportation.DetailFacts == null)
            throw new ArgumentNullException("DetailFacts is null");
        if (FactureImportation.DetailFacts.Count == 0)
            throw new Exception("DetailFacts is empty");
        // Same match as in UpdateLigneSortie: NumEnr against the stock row's CodeCNAS and Ppa
        // against its sale price, so a product listed at another price counts as absent.
        var detail = FactureImportation.DetailFacts.FirstOrDefault(l => l.NumEnr == ligneStockDto.CodeCNAS
                                                                      && l.Ppa == ligneStockDto.PrixVente);
        if (detail != null)
        {

            var sum = ProjectedEntities.OfType<LigneSortieChifaSet>().Where(l => l.CodeCNAS == ligneStockDto.CodeCNAS
                                                                                && l.PrixVente == ligneStockDto.PrixVente).Sum(l => l.Qte);
            var quantity = detail?.Qte ?? 0;
            // Each add contributes one unit (Qte = 1 below), hence the +1. With detail Qte 2 and 2
            // units already listed, 3 > 2 and the add is refused.
            if (sum + 1m > quantity)
            {
                _dialogService.ShowMessage(ligneStockDto.NomCommercial + "\nLa quantité CHIFA est déjà atteinte.", "Information", null);
                return;
            }

            // Tariff, the tariff-application flag and reimbursability come from the detail. .Value
            // throws InvalidOperationException if the detail leaves any of them null.
            Entity.TarifRef = detail.TarifRef!.Value;
            Entity.ApplicTR = detail.ApplicTr!.Value;
            Entity.IsRembourse = detail.Remboursable!.Value;
            Entity.LigneEntreesId = ligneStockDto.Id;
            Entity.Expiration = ligneStockDto.Expiration;
            Entity.Lot = ligneStockDto.Lot;
            Entity.PrixAchat = ligneStockDto.PrixAchat;
            Entity.SaisieManuelle = ligneStockDto.SaisieManuelle;
            Entity.NbrUnitesParConditionnement = ligneStockDto.NbrUnitesParConditionnement;
            Entity.Qte = 1;
            Entity.PrixVente = ligneStockDto.PrixVente;
            Entity.Produit = ligneStockDto.NomCommercial;
            Entity.CodeCNAS = ligneStockDto.CodeCNAS;
            Entity.CodeBarre=ligneStockDto.CodeBarre;
            // The rate comes from the sale when it is a SortieVenteChifaSet, and is 0 otherwise.
            Entity.Taux = SortieSet is SortieVenteChifaSet v? v.Taux:0;           
            // A line is saved at once only when the sale already has an Id (Id > 0) and
            // SaveIfSortieIdIsDefined is true. Otherwise it is only appended to ProjectedEntities,
            // which also fires the refresh hooked in the constructor.
            if (SortieSet != null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
            {
                Entity.SortieId = SortieSet.Id;
                ValiderCommand.Execute();
            }
            else
                ProjectedEntities.Add(Entity);
        }
        else
        {
            // When the product is missing from the details, one with no CNAS code is added as a
            // non-reimbursed line. One that has a code is refused with a message, and nothing is
            // added.
            if (string.IsNullOrWhiteSpace(ligneStockDto.CodeCNAS))
            {
                AjouterLigneNonRemboursee(ligneStockDto);
            }
            else
            {
                _dialogService.ShowMessage("Ce produit n'existe pas dans cette facture CHIFA", "Information", null);
                return;
            }
        }
    }

    /// <summary>
    /// Called only from AddLigneSortie after NouveauCommand has run. It fills Entity for a line
    /// outside the invoice: not reimbursed, zero tariff and rate, no tariff application and
    /// quantity 1, with no cap check because there is no detail to cap against. Unlike the
    /// reimbursed path, it also copies DciId and ProduitId from the stock row.
    /// </summary>
    private void AjouterLigneNonRemboursee(LigneStockDto ligneStockDto)
    {
        base.Entity.IsRembourse = false;
        Entity.TarifRef = 0m;
        Entity.ApplicTR = false;
        Entity.Taux = 0m;
        base.Entity.LigneEntreesId = ligneStockDto.Id;
        base.Entity.Expiration = ligneStockDto.Expiration;
        base.Entity.Lot = ligneStockDto.Lot;
        base.Entity.PrixAchat = ligneStockDto.PrixAchat;
        base.Entity.SaisieManuelle = ligneStockDto.SaisieManuelle;
        base.Entity.NbrUnitesParConditionnement = ligneStockDto.NbrUnitesParConditionnement;
        base.Entity.PrixVente = ligneStockDto.PrixVente;
        base.Entity.Produit = ligneStockDto.NomCommercial;
        base.Entity.CodeCNAS = ligneStockDto.CodeCNAS;
        base.Entity.CodeBarre = ligneStockDto.CodeBarre;
        base.Entity.DciId = ligneStockDto.DciId;
        base.Entity.ProduitId = ligneStockDto.ProduitId;
        base.Entity.Qte = 1;
        // Same save-or-append choice as in AddLigneSortie.
        if (SortieSet != null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
        {
            base.Entity.SortieId = SortieSet.Id;
            ValiderCommand.Execute();
        }
        else
            ProjectedEntities.Add(base.Entity);
    }
}
