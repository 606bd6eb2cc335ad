/*
 * Records a product reported as missing from a Chifa sale exit: the quantity, the report date, a
 * comment, and whether and when it was ordered. Every property stores into a private field through
 * SetProperty, so bindings are notified only when a value actually changes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models;

public class ProduitsManquantsSet : BindableBase, IPKable, IPKable<int>
{
    private int _id;

    private Guid _produitId;
    private int _qte;
    private DateTime _dateSignalement;
    private string _commentaire;
    private bool _estCommande;
    private DateTime? _dateCommande;

    // Clé étrangère vers SortieVenteChifaSet
    private int _sortieVenteId;

    // Propriétés de navigation
    private SortieVenteChifaSet _sortieVente;
    private ProduitSet _produit;

    public int Id { get => _id; set => SetProperty(ref _id, value); }
    public Guid ProduitId { get => _produitId; set => SetProperty(ref _produitId, value); }
    public int Qte { get => _qte; set => SetProperty(ref _qte, value); }
    public DateTime DateSignalement { get => _dateSignalement; set => SetProperty(ref _dateSignalement, value); }
    public string Commentaire { get => _commentaire; set => SetProperty(ref _commentaire, value); }
    public bool EstCommande { get => _estCommande; set => SetProperty(ref _estCommande, value); }
    public DateTime? DateCommande { get => _dateCommande; set => SetProperty(ref _dateCommande, value); }
    public int SortieVenteId { get => _sortieVenteId; set => SetProperty(ref _sortieVenteId, value); }
    /// <summary>
    /// The ForeignKey attributes tie SortieVente to SortieVenteId and Produit to ProduitId, which
    /// is a Guid key unlike the int keys used elsewhere here.
    /// </summary>
    [ForeignKey("SortieVenteId")]
    public virtual SortieVenteChifaSet SortieVente { get => _sortieVente; set => SetProperty(ref _sortieVente, value); }
    [ForeignKey("ProduitId")]
    public virtual ProduitSet Produit { get => _produit; set => SetProperty(ref _produit, value); }

    private string nomCommercial;
    /// <summary>
    /// NotMapped keeps NomCommercial out of the database, and nothing in this class derives it from
    /// Produit, so it stays null until it is set.
    /// </summary>
    [NotMapped]
    public string NomCommercial { get => nomCommercial; set => SetProperty(ref nomCommercial, value); }
}
