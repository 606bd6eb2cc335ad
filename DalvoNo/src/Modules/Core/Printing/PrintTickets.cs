using System.Collections.Generic;

namespace DalvoNo.Modules.Core.Printing;

/// <summary>
/// Ligne de produit affichée dans la zone des articles du ticket.
/// </summary>
public class TicketCaisseLigne
{
    public string Qte { get; set; }
    public string Produit { get; set; }
    public string Montant { get; set; }
}

/// <summary>
/// Ligne d'information affichée dans les zones Client, Validation et Totaux.
/// </summary>
public class TicketCaisseInfo
{
    public string Label { get; set; }
    public string Valeur { get; set; }
    public bool IsBold { get; set; }
}

/// <summary>
/// Les modèles de documents sont de simples POCO: ils ne contiennent pas de logique
/// d'impression et ne connaissent pas les contrôles XAML.
/// </summary>
public class TicketCaisseData
{
    /// <summary>
    /// These string properties have no default, so they are null until they are set.
    /// </summary>
    public string NomOfficine { get; set; }
    public string Adresse { get; set; }
    public string TelephoneOfficine { get; set; }

    public string Titre { get; set; }
    public string SousTitre { get; set; }
    public System.DateTime Date { get; set; }

    /// <summary>
    /// Whitespace-only text counts as absent, so the matching section is hidden.
    /// </summary>
    public bool HasAdresse => !string.IsNullOrWhiteSpace(Adresse);
    public bool HasTelephoneOfficine => !string.IsNullOrWhiteSpace(TelephoneOfficine);
    public bool HasSousTitre => !string.IsNullOrWhiteSpace(SousTitre);

    /// <summary>
    /// The section headings have defaults and can be replaced for each document.
    /// </summary>
    public string ClientTitre { get; set; } = "CLIENT";
    public List<string> InfosClient { get; set; } = new();

    public string MotifsTitre { get; set; } = "MOTIFS";
    public List<string> Motifs { get; set; } = new();

    public string LignesTitre { get; set; } = "PRODUITS";
    public List<TicketCaisseLigne> Lignes { get; set; } = new();

    public string ProduitsManquantsTitre { get; set; } = "PRODUITS MANQUANTS";
    public List<TicketCaisseLigne> ProduitsManquants { get; set; } = new();

    public List<TicketCaisseInfo> Totaux { get; set; } = new();
    public List<string> InfosPied { get; set; } = new();
    public string PiedDePage { get; set; } = "Merci de conserver ce ticket.";

    // Helpers pour les DataTriggers XAML
    public bool HasInfosClient => InfosClient?.Count > 0;
    /// <summary>
    /// The null-conditional makes a null list count as empty, so the section is hidden instead of
    /// throwing an error.
    /// </summary>
    public bool HasMotifs => Motifs?.Count > 0;

    public bool HasLignes => Lignes?.Count > 0;
    public bool HasProduitsManquants => ProduitsManquants?.Count > 0;
    public bool HasTotaux => Totaux?.Count > 0;
    public bool HasInfosPied => InfosPied?.Count > 0;
    /// <summary>
    /// Setting the footer to empty or whitespace hides it, even though it has a default text.
    /// </summary>
    public bool HasPiedDePage => !string.IsNullOrWhiteSpace(PiedDePage);
}
