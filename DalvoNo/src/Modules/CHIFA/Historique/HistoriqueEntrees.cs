using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Historique;

public sealed class HistoriqueLigneEntry
{
    public string CleProduit { get; init; }
    public string CodeCnas { get; init; }
    public string Produit { get; init; }
    public string Dci { get; init; }
    public string Lot { get; init; }
    public decimal Qte { get; init; }
    public decimal PrixUnitaire { get; init; }
    public decimal Total { get; init; }
    public decimal PartCnas { get; init; }
    public decimal PartClient { get; init; }
    public decimal PartNonRemboursee { get; init; }
    public bool Rembourse { get; init; }

    /// <summary>Durée du traitement prescrite, en jours.</summary>
    public int Duree { get; init; }

    /// <summary>Posologie prescrite.</summary>
    public string Posologie { get; init; }

    /// <summary>Date de la délivrance de cette ligne, pour savoir où en est le traitement couvert.</summary>
    public DateTime? DateDelivrance { get; init; }

    /// <summary>
    /// Recomputed on every read against the current time, so a bound view shows the coverage as of
    /// when it refreshes.
    /// </summary>
    public CouvertureTraitement Couverture => CouvertureTraitement.Calculer(DateDelivrance, Duree, DateTime.Now);
    public bool HasCouverture => Couverture.Connue;

    /// <summary>
    /// False lorsque la ligne ne vient pas de la base de l'officine : montants inconnus.
    /// </summary>
    public bool MontantsConnus { get; init; } = true;

    /// <summary>Quantité sans décimales inutiles, pour l'affichage dans le tableau.</summary>
    public string QteAffichee => $"{Qte:0.##}";

    /// <summary>"7 j" suffit dans une colonne étroite ; vide quand la durée est inconnue.</summary>
    public string DureeAffichee => Duree > 0 ? $"{Duree} j" : string.Empty;

    /// <summary>
    /// Only posology is joined today; the list keeps the same " · " joining as DetailProduit.
    /// </summary>
    public string PosologieAffichee
    {
        get
        {
            var morceaux = new List<string>();
            if (!string.IsNullOrWhiteSpace(Posologie))
                morceaux.Add(Posologie.Trim());
            return string.Join(" · ", morceaux);
        }
    }

    /// <summary>Dci et Lot regroupés pour l'affichage, plus dense qu'une ligne par info.</summary>
    public string DetailProduit
    {
        get
        {
            // "Paracétamol · Lot A12" when both are present, one part alone otherwise, empty when
            // neither is.
            var morceaux = new List<string>();
            if (!string.IsNullOrWhiteSpace(Dci))
                morceaux.Add(Dci.Trim());
            if (!string.IsNullOrWhiteSpace(Lot))
                morceaux.Add("Lot " + Lot.Trim());
            return string.Join(" · ", morceaux);
        }
    }

    public bool HasDetailProduit => !string.IsNullOrEmpty(DetailProduit);

    public bool HasPosologie => !string.IsNullOrEmpty(PosologieAffichee);
}

public sealed class HistoriqueVenteEntry
{
    public string Cle { get; init; }
    public string NumeroFacture { get; init; }
    public DateTime Date { get; init; }

    /// <summary>Date du soin, quand elle est connue.</summary>
    public DateTime? DateSoin { get; init; }

    /// <summary>État du paiement, lettre simple : <c>'A'</c> annulée, <c>'R'</c> rejetée, etc.</summary>
    public char? Etat { get; init; }

    /// <summary>Nom du bénéficiaire.</summary>
    public string Beneficiaire { get; init; }

    /// <summary>Rang du bénéficiaire : <c>001</c> assuré, <c>002+</c> ayant droit.</summary>
    public string Rang { get; init; }

    /// <summary>Prescripteur, ou sa spécialité.</summary>
    public string Prescripteur { get; init; }

    /// <summary>Praticien qui a servi la facture.</summary>
    public string Operateur { get; init; }

    /// <summary>La facture a été lue sur la puce de la carte.</summary>
    public bool DepuisCarte { get; init; }

    /// <summary>Code de l'officine qui a servi la facture.</summary>
    public string CodePsPharmacie { get; init; }

    /// <summary>La facture vient d'une autre officine, lue sur la puce de la carte.</summary>
    public bool EstAutreOfficine { get; init; }

    /// <summary>Délivrance connue de la CNAS, absente des factures de cette officine.</summary>
    public bool DepuisCnas { get; init; }

    /// <summary>True quand les informations de la facture viennent d'ailleurs que cette officine.</summary>
    public bool DepuisSourceExterne => DepuisCarte || DepuisCnas;

    /// <summary>
    /// CNAS wins over the card flags; among card invoices, another pharmacy wins over a card served
    /// here.
    /// </summary>
    public string SourceLibelle => DepuisCnas
        ? "CNAS"
        : EstAutreOfficine ? "Autre pharmacie" : DepuisCarte ? "Carte" : "Officine";

    /// <summary>Le texte qui dit concrètement d'où vient la facture.</summary>
    public string SourceInfoBulle => DepuisCnas
        ? "Connue de la CNAS mais absente des factures de cette officine. La CNAS ne nomme pas la pharmacie qui a servi, et ne donne aucun montant."
        : EstAutreOfficine
            ? "Lue sur la puce de la carte : servie par une AUTRE pharmacie. Montants inconnus."
            : DepuisCarte
                ? "Lue sur la puce de la carte, servie ici mais absente de la base de l'officine. Montants inconnus."
                : "Facture de cette officine, lue dans la base CHIFA du poste.";

    /// <summary>
    /// Faux pour les factures venues de la carte ou de la CNAS : ni l'une ni l'autre ne donne
    /// les tarifs, et le total serait donc un zéro affiché comme une somme réelle.
    /// </summary>
    public bool MontantsConnus => !DepuisSourceExterne;

    /// <summary>Vrai quand le code de l'officine émettrice est connu.</summary>
    public bool HasCodePsPharmacie => !string.IsNullOrWhiteSpace(CodePsPharmacie);

    /// <summary>Date affichée dans la liste : l'heure seulement là où elle est connue, une date
    /// entière ici plutôt qu'un <c>00:00</c> qui faisait croire à un soin effectué à minuit.</summary>
    public string DateListe => DepuisSourceExterne
        ? Date.ToString("dd/MM/yyyy")
        : Date.ToString("dd/MM/yyyy HH:mm");

    /// <summary>Même règle pour le titre du détail.</summary>
    public string TitreDetail => DepuisSourceExterne
        ? $"Délivré le {Date:dd/MM/yyyy}"
        : $"Facture du {Date:dd/MM/yyyy} à {Date:HH:mm}";

    public decimal TotalSortie { get; init; }

    /// <summary>Part remboursée par la CNAS.</summary>
    public decimal PartCnas { get; init; }
    public decimal PartClient { get; init; }
    public decimal PartNonRemboursee { get; init; }

    public IReadOnlyList<HistoriqueLigneEntry> Lignes { get; init; } = Array.Empty<HistoriqueLigneEntry>();
    public int NbLignes => Lignes.Count;

    /// <summary>État du paiement en clair.</summary>
    public string EtatLibelle => DalvoNo.Modules.CHIFA.Exploration.ChifaCodes.EtatFacture(Etat);

    /// <summary>Vrai pour une facture rejetée ou annulée, celles qui méritent d'être signalées en rouge.</summary>
    public bool EtatAnormal => Etat is 'A' or 'R';

    /// <summary>Bénéficiaire avec son rang, <c>"NOM Prénom (001)"</c>.</summary>
    public string BeneficiaireAffiche => string.IsNullOrWhiteSpace(Rang)
        ? Beneficiaire
        : Beneficiaire + " (" + Rang + ")";

    /// <summary>Résumé d'une ligne : nombre de produits et bénéficiaire.</summary>
    public string ResumeLigne => string.IsNullOrWhiteSpace(BeneficiaireAffiche)
        ? $"{NbLignes} produit(s)"
        : $"{NbLignes} produit(s) · {BeneficiaireAffiche}";

    public bool HasNumeroFacture => !string.IsNullOrWhiteSpace(NumeroFacture);
    public bool HasPrescripteur => !string.IsNullOrWhiteSpace(Prescripteur);
    public bool HasOperateur => !string.IsNullOrWhiteSpace(Operateur);

    /// <summary>Quatre premiers produits, pour la liste sans ouvrir le détail.</summary>
    public string ResumeProduits => string.Join(" · ", Lignes.Take(4).Select(l => l.Produit))
        + (Lignes.Count > 4 ? $" … +{Lignes.Count - 4}" : string.Empty);
}

/// <summary>
/// Une alternative pharmacologique proposable en cas de rupture.
/// En stock dans ce poste ou non, elle reste montrée : le but est de
/// laisser une option au lieu d'un "pas de stock" sec.
/// </summary>
public sealed class EquivalentStockEntry
{
    public string Produit { get; init; }
    public decimal QteStock { get; init; }

    /// <summary>
    /// Spécialité de référence. Ne préjuge pas du stock - c'est <see cref="QteStock"/> qui le dit.
    /// </summary>
    public bool EstPrinceps { get; init; }

    public bool EnStock => QteStock > 0;
    public string QteAffichee => $"{QteStock:0.##}";
}

/// <summary>
/// Un traitement de fond : le produit délivré, avec sa DCI et ses équivalents.
/// </summary>
public sealed class TraitementChroniqueEntry
{
    /// <summary>Code de la DCI.</summary>
    public string CodeDci { get; init; }
    public string Dci { get; init; }

    /// <summary>Produit précis, ou <c>null</c> quand rien n'a été résolu.</summary>
    public string Produit { get; init; }

    /// <summary>Présentation de référence, depuis le catalogue.</summary>
    public string PresentationReference { get; init; }

    /// <summary>Quantité qu'indique la carte.</summary>
    public string QteCarte { get; init; }

    /// <summary>Durée d'ordonnance déclarée par la carte.</summary>
    public int DureeCarte { get; init; }
    public int NumAffection { get; init; }
    public DateTime? DerniereDelivrance { get; init; }
    public int NbDelivrances { get; init; }
    public int NbEquivalents { get; init; }
    public int NbEquivalentsEnStock { get; init; }
    public IReadOnlyList<EquivalentStockEntry> Equivalents { get; init; } = Array.Empty<EquivalentStockEntry>();
    public bool HasEquivalents => Equivalents.Count > 0;

    /// <summary>Combien d'équivalents existent au-delà du nombre affiché, pour la ligne "et N autres".</summary>
    public int NbEquivalentsMasques => Math.Max(0, NbEquivalents - Equivalents.Count);
    public bool HasEquivalentsMasques => NbEquivalentsMasques > 0;
    public string EquivalentsMasquesAffiches => $"… et {NbEquivalentsMasques} autre(s)";

    public string ResumeEquivalents => NbEquivalents == 0
        ? "Aucun équivalent au catalogue"
        : $"{NbEquivalentsEnStock} en stock sur {NbEquivalents} équivalent{(NbEquivalents > 1 ? "s" : string.Empty)}";

    public bool HasProduit => !string.IsNullOrWhiteSpace(Produit);

    /// <summary>Le produit quand on l'a, sinon la présentation de référence, sinon la DCI.</summary>
    public string Titre => HasProduit ? Produit : !string.IsNullOrWhiteSpace(PresentationReference) ? PresentationReference : Dci;

    /// <summary>La DCI en sous-titre quand le titre n'est pas déjà la DCI, sinon rien.</summary>
    public string SousTitre => Titre == Dci ? null : Dci;

    public bool HasSousTitre => !string.IsNullOrWhiteSpace(SousTitre);

    /// <summary>
    /// Counted in calendar days from today's midnight; a future date clamps to 0. Null means never
    /// delivered here.
    /// </summary>
    public int? JoursDepuis => DerniereDelivrance is { } d ? Math.Max(0, (int)(DateTime.Now.Date - d.Date).TotalDays) : null;

    public string DerniereDelivranceAffichee => JoursDepuis switch
    {
        null => "jamais servi ici",
        0 => "aujourd'hui",
        1 => "hier",
        var j => $"il y a {j} j",
    };

    /// <summary>Depuis la dernière délivrance, la durée déclarée par la carte est écoulée : le renouvellement est dû.</summary>
    public bool RenouvellementEchu => DureeCarte > 0 && JoursDepuis is { } j && j > DureeCarte;
}

/// <summary>
/// Une bandelette d'autosurveillance glycémique, avec ses délivrances cumulées.
/// </summary>
public sealed class BandeletteEntry
{
    /// <summary>Type de bandelette ; <see cref="TypeConnu"/> dit si la marque a été reconnue.</summary>
    public string Type { get; init; }
    public bool TypeConnu { get; init; }
    public bool MarqueInconnue => !TypeConnu;
    public decimal QteTotale { get; init; }
    public int NbDelivrances { get; init; }
    public DateTime DerniereDelivrance { get; init; }

    /// <summary>"7 délivr. · 270 bte".</summary>
    public string ResumeDelivrances => $"{NbDelivrances} délivr. · {QteTotale:0.##} bte";

    /// <summary>
    /// Non-nullable date: a default value would give a very large day count, not "never".
    /// </summary>
    public int JoursDepuis => Math.Max(0, (int)(DateTime.Now.Date - DerniereDelivrance.Date).TotalDays);

    public string DerniereDelivranceAffichee => JoursDepuis switch
    {
        0 => "aujourd'hui",
        1 => "hier",
        var j => $"il y a {j} j",
    };
}

/// <summary>
/// Un produit de l'historique, avec ses délivrances cumulées.
/// </summary>
public sealed class HistoriqueProduitEntry
{
    public string Produit { get; init; }
    public string Dci { get; init; }
    public string CodeCnas { get; init; }

    public int DureeDerniere { get; init; }
    public decimal QteTotale { get; init; }
    public int NbDelivrances { get; init; }
    public decimal MontantTotal { get; init; }
    public DateTime DernierePriseEnCharge { get; init; }

    /// <summary>Pas de décimales pour une quantité entière (9 boîtes plutôt que "9,00").</summary>
    public string QteAffichee => $"{QteTotale:0.##}";

    public int JoursDepuis => Math.Max(0, (int)(DateTime.Now.Date - DernierePriseEnCharge.Date).TotalDays);

    public string DernierePriseEnChargeAffichee => JoursDepuis switch
    {
        0 => "aujourd'hui",
        1 => "hier",
        var j => $"il y a {j} j",
    };

    /// <summary>
    /// Coverage uses the latest delivery and its duration only, not the accumulated quantity.
    /// </summary>
    public CouvertureTraitement Couverture => CouvertureTraitement.Calculer(DernierePriseEnCharge, DureeDerniere, DateTime.Now);
    public bool HasCouverture => Couverture.Connue;
}
