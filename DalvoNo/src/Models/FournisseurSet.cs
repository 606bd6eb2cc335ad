/*
 * Holds one supplier record as a bindable model: identity, contact and tax details, purchase
 * settings, seven single-character ordering slots, money totals and two child collections. Every
 * property except the four sync fields stores its value through Prism's SetProperty, which writes
 * the field and raises PropertyChanged only when the new value differs from the old one. The sync
 * fields are plain auto-properties, so changing them raises no notification. No property is
 * computed from another; each total and the balance are set separately by callers.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using Sync.Library.Interfaces;

namespace DalvoNo.Models;

public class FournisseurSet : BindableBase , IPKable<Guid> , ISyncEntity<Guid> , IActivable
{
    #region Fields
    /// <summary>
    /// Stays Guid.Empty until assigned, because nothing in the class generates an identifier.
    /// </summary>
    private Guid id;
    private string nom;
    private string adresse;
    private string email;
    private string telephone;
    private string fax;
    private TypeFournisseur type;
    private TypeEntree formuleDeVente;
    private string registreDeCommerce;
    private string articleImposition;
    private string numeroIdentificationFiscal;
    private string numeroCompteBancaire;
    private int delaiEcheanceJours;
    private bool actif;
    /// <summary>
    /// The explicit false matches the bool default, so a new supplier starts with CodeProduits off.
    /// </summary>
    private bool codeProduits = false;
    private ModeAchat modeAchat;
    private ModeRistourne modeRistourne;
    /// <summary>
    /// The seven Ordre fields start at the distinct digits '0' to '6'; their setters accept any
    /// char, so nothing here keeps them distinct or within that range.
    /// </summary>
    private char ordreQte = '0';
    private char ordreShpOrTva = '1';
    private char ordreLot = '2';
    private char ordrePpa = '3';
    private char ordreExp = '4';
    private char ordrePrixHt = '5';
    private char ordreUg = '6';
    /// <summary>
    /// A new supplier starts with this text as its date format; the setter accepts any string
    /// without checking it.
    /// </summary>
    private string formatDate= "MM/YYYY";
    /// <summary>
    /// These four amounts are stored independently: Solde is not derived here from SoldeInitial,
    /// TotalAchats or TotalPayements, so changing a total leaves Solde as it was.
    /// </summary>
    private decimal totalAchats;
    private decimal totalPayements;
    private decimal soldeInitial;
    private decimal solde;
    private DateTime createdAt;
    /// <summary>
    /// Both collections start null and stay null until assigned; adding or removing items raises no
    /// PropertyChanged on this object, since SetProperty runs only when the whole collection
    /// reference is replaced.
    /// </summary>
    private ICollection<EntreeFournisseurSet> entreeFournisseurs;
    private ICollection<EntreeAvoirSet> entreeAvoirSets;
    #endregion
    #region Properties
    public Guid Id {
        get => id;
        set => SetProperty(ref id, value);
    }
    /// <summary>
    /// Nom carries a SearchUI attribute with the text "Fournisseur", while Adresse and Telephone
    /// below carry it with null; the other properties have none.
    /// </summary>
    [SearchUI("Fournisseur")]
    public string Nom {
        get => nom;
        set => SetProperty(ref nom, value);
    }
    [SearchUI(null)]
    public string Adresse {
        get => adresse;
        set => SetProperty(ref adresse, value);
    }
    public string Email {
        get => email;
        set => SetProperty(ref email, value);
    }
    [SearchUI(null)]
    public string Telephone {
        get => telephone;
        set => SetProperty(ref telephone, value);
    }
    public string Fax {
        get => fax;
        set => SetProperty(ref fax, value);
    }
    public TypeFournisseur Type {
        get => type;
        set => SetProperty(ref type, value);
    }
    // Formule de Vente
    public TypeEntree FormuleDeVente {
        get => formuleDeVente;
        set => SetProperty(ref formuleDeVente, value);
    }
    public string RegistreDeCommerce {
        get => registreDeCommerce;
        set => SetProperty(ref registreDeCommerce, value);
    }
    public string ArticleImposition {
        get => articleImposition;
        set => SetProperty(ref articleImposition, value);
    }
    public string NumeroIdentificationFiscal {
        get => numeroIdentificationFiscal;
        set => SetProperty(ref numeroIdentificationFiscal, value);
    }
    public string NumeroCompteBancaire {
        get => numeroCompteBancaire;
        set => SetProperty(ref numeroCompteBancaire, value);
    }
    public int DelaiEcheanceJours {
        get => delaiEcheanceJours;
        set => SetProperty(ref delaiEcheanceJours, value);
    }
    public bool Actif {
        get => actif;
        set => SetProperty(ref actif, value);
    }
    public bool CodeProduits {
        get => codeProduits;
        set => SetProperty(ref codeProduits, value);
    }
    public ModeAchat ModeAchat {
        get => modeAchat;
        set => SetProperty(ref modeAchat, value);
    }
    public ModeRistourne ModeRistourne {
        get => modeRistourne;
        set => SetProperty(ref modeRistourne, value);
    }
    public char OrdreQte {
        get => ordreQte;
        set => SetProperty(ref ordreQte, value);
    }
    public char OrdreShpOrTva {
        get => ordreShpOrTva;
        set => SetProperty(ref ordreShpOrTva, value);
    }
    public char OrdreLot {
        get => ordreLot;
        set => SetProperty(ref ordreLot, value);
    }
    public char OrdrePpa {
        get => ordrePpa;
        set => SetProperty(ref ordrePpa, value);
    }
    public char OrdreExp {
        get => ordreExp;
        set => SetProperty(ref ordreExp, value);
    }
    public char OrdrePrixHt {
        get => ordrePrixHt;
        set => SetProperty(ref ordrePrixHt, value);
    }
    public char OrdreUg {
        get => ordreUg;
        set => SetProperty(ref ordreUg, value);
    }
    public string FormatDate {
        get => formatDate;
        set => SetProperty(ref formatDate, value);
    }
    public decimal TotalAchats {
        get => totalAchats;
        set => SetProperty(ref totalAchats, value);
    }
    public decimal TotalPayements {
        get => totalPayements;
        set => SetProperty(ref totalPayements, value);
    }
    public decimal SoldeInitial {
        get => soldeInitial;
        set => SetProperty(ref soldeInitial, value);
    }
    public decimal Solde {
        get => solde;
        set => SetProperty(ref solde, value);
    }
    public DateTime CreatedAt {
        get => createdAt;
        set => SetProperty(ref createdAt, value);
    }

    public ICollection<EntreeFournisseurSet> EntreeFournisseurs {
        get => entreeFournisseurs;
        set {
            SetProperty(ref entreeFournisseurs, value);
        }
    }

    public ICollection<EntreeAvoirSet> EntreeAvoirSets {
        get => entreeAvoirSets;
        set {
            SetProperty(ref entreeAvoirSets, value);
        }
    }
    #endregion
    #region SyncFields
    /// <summary>
    /// LastModified defaults to DateTime.MinValue and, like the flags and counter below, is a plain
    /// auto-property, so writing it raises no change notification.
    /// </summary>
    public DateTime LastModified { get; set; }
    public bool IsDeleted { get; set; } = false;
    public long Version { get; set; } = 0;
    public bool IsSync { get; set; } = false;
    #endregion
}
