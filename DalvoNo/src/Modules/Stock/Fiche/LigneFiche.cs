using System.Globalization;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Produits.Trace;
using DalvoNo.Models;
namespace DalvoNo.Modules.Stock.Fiche;

/// Un indicateur affichable (total général ou total d'une ligne d'entrée) : libellé + valeur, avec, pour
/// la marge, une info-bulle d'explication et la précision du calcul.
public sealed class ChiffreFiche
{
    /// <summary>
    /// Label and value are already formatted text. Nothing here converts or rounds them.
    /// </summary>
    public string Libelle { get; init; }
    public string Valeur { get; init; }
    /// Détail propre au calcul de ce chiffre, affiché dessous dans une teinte plus discrète.
    public string? Precision { get; init; }
    /// Mode d'emploi de l'indicateur (info-bulle). Facultatif.
    public string? Explication { get; init; }
    /// Nuance du chiffre, qui se traduit dans les couleurs de l'en-tête.
    public TonFiche Ton { get; init; }
    /// <summary>
    /// EstTotal marks the overall total as opposed to a single line's figure.
    /// </summary>
    public bool EstTotal { get; init; }
    /// <summary>
    /// EstMarge flags the margin figure, the one that carries the explanation and precision.
    /// </summary>
    public bool EstMarge { get; init; }
    /// Indicateur de la remise reçue : le signe est inversé (bon quand la remise est positive), comme pour le SHP.
    public bool EstRemise { get; init; }
    /// Montre le bouton à flèche, qui déroule le détail sous l'indicateur.
    public bool Principal { get; init; }
    /// Marque le premier d'un groupe, pour séparer les grandeurs franco des grandeurs net de remise afin de ne pas les mélanger à la lecture.
    public bool DebutGroupe { get; init; }
    /// Un détail (liste, hypothèse, calcul de la précision) en-dessous de la valeur : la flèche le déroule.
    public bool APrecision => !string.IsNullOrEmpty(Precision);
}

/// Un sigle de légende avec son sens, affiché dans le bandeau de bas de fiche.
public sealed class LegendeFiche
{
    public string Texte { get; init; }
    public string Cle { get; init; }
}

/// Un document (commande, réception...) réconcilié avec l'entrée, pour l'afficher dans la rubrique Liens.
public sealed class DocumentLie
{
    public int Id { get; init; }
    public string Libelle { get; init; }
}

/// <summary>
/// A received line of a goods receipt. The stored figures come straight from the query, and the
/// display and status properties are derived from them with no state of their own.
/// </summary>
public sealed class LigneFiche : IPKable, ITraceable
{
    // Culture du poste.
    private static System.Globalization.CultureInfo Fr => System.Globalization.CultureInfo.CurrentCulture;

    /// Identité de la ligne d'entrée (Dapper mappe `LigneEntreeId` sur cette propriété via l'alias SQL).
    public int Id { get; init; }
    /// <summary>
    /// This is the same value as Id, kept under the column name the query and callers use.
    /// </summary>
    public int LigneEntreeId => Id;
    public int EntreeId { get; init; }
    public Guid ProduitId { get; init; }
    public string Produit { get; init; }
    public string? CodeBarre { get; init; }
    public string? Lot { get; init; }
    public DateTime? Expiration { get; init; }

    // Quantité réelle (fractionnaire) reçue, pour pouvoir la modifier fidèlement en Stock actuel.
    public decimal     Qte      { get; init; }
    /// Bonus de gratuité (« 10+1 ») porté par la ligne, à côté de la remise. Vide s'il n'y en a pas.
    public string?     Bonus    { get; init; }
    public decimal     PrixHt   { get; init; }
    public decimal     Tva      { get; init; }
    public decimal     Shp      { get; init; }
    /// Remise du fournisseur sur cette ligne (en pourcentage) — saisissable au choix du coût reçu.
    public decimal     Remise   { get; init; }
    public decimal     NetBoite { get; init; }
    public decimal     Ppa      { get; init; }
    public decimal     PrixVente{ get; init; }
    public decimal?    MargePct { get; init; }
    public decimal     Vendu    { get; init; }
    public decimal     Restant  { get; init; }
    // Valorisation : net de remise / montants HT / TTC, et TVA valorisée.
    public decimal TotalNet { get; init; }
    public decimal TotalHt  { get; init; }
    public decimal TotalTtc { get; init; }
    public decimal TotalTva { get; init; }
    // Valorisation des achats : PPA valorisé (reste × PPA) et SHP total (reçu × SHP/boîte).
    public decimal TotalPpa { get; init; }
    public decimal TotalShp { get; init; }
    // Vrac : le prix d'achat (du fournisseur) reste au pack ; le prix de vente du vrac est exprimé au
    // gramme (étiquetage). `Ppa` (dérivé, unité vendue) et `PrixVente` (au pack) ci-dessus restent packs.
    /// Prix de VENTE du vrac au gramme (≥ 0). Nullable : un NULL SQL se mappe dessus directement.
    public decimal?    PrixVrac  { get; init; }
    /// Ligne en réclamation : type du manque (détail dans `Observation`). Sert aussi à montrer le signal.
    public string?     Reclamation     { get; init; }
    /// La réclamation est réglée : elle reste tracée (signal « Réclamation réglée »), plus en attente.
    public bool        ReclamationReglee { get; init; }
    /// Quantité réclamée (unité vendue) : pour que l'avoir soit calculable et pré-remplisse Stock actuel.
    public decimal?    QteReclamation  { get; init; }
    /// Saisie libre : texte propre au Manque, saisi dans Stock actuel en plus du signalement rapide.
    public string?     Observation     { get; init; }
    /// Reçu au vrac : affichage étiquette (PU, stock en grammes) à la place du packaging.
    public bool        IsVrac    { get; init; }
    /// Quantité portée sur l'avoir fournisseur (brute, semestrielle). Null : pas d'avoir.
    public decimal?    QteAvoir  { get; init; }
    /// Stock du produit, en unité vendue, quel que soit le lot détenu.
    public decimal StockProduit { get; init; }
    /// <summary>
    /// Cold chain is a signal of its own in the badge, and it also keeps the narrow-margin signal
    /// off the line.
    /// </summary>
    public bool ChaineDuFroid { get; init; }
    /// Classement contrôlé d'un psychotrope ("Psychotrope", "Liste I"...), sinon vide. Produit en
    /// miroir de GridCellsProduits (détection ILIKE sur le nom de la liste) pour la fiche d'entrée.
    public string?     Psychotrope { get; init; }
    /// Marge sous le seuil configuré (réglage cass.marge-etroite), sur un produit ordinaire (pas
    /// une chaîne du froid : c'est déjà un signal à part). Produit côté SQL dans VueFicheEntree.
    public bool        MargeEtroite { get; init; }
    /// Vrai pour une délégation : la marge de ses lignes ne s'affiche pas (la PPP est contractuelle).
    public bool        MasquerMarge { get; set; }
    /// <summary>
    /// The underlying receipt row, kept alongside the flat display fields.
    /// </summary>
    public LigneEntreeSet Ligne { get; init; }

    // ── IPKable / traçabilité ───────────────────────────────────
    public DalvoNo.Modules.Produits.Trace.CibleTrace CibleTrace => new(Id, ProduitId);

    // ── Présentation ────────────────────────────────────────────
    /// PPA unitaire unifié (PPA BDM) : le PPA est indépendant des remises du fournisseur — il ne
    /// bouge pas quand elles changent, il ne bouge que si le montant HT hors remise est modifié. Null
    /// = pas encore résolu (découplage du catalogue).
    public decimal? PpaAffiche      => Ppa      > 0 ? Ppa      : null;
    /// <summary>
    /// A sale price of zero or less counts as unresolved and shows as empty, the same way
    /// PpaAffiche treats the PPA.
    /// </summary>
    public decimal? PrixVenteAffiche => PrixVente > 0 ? PrixVente : null;
    /// <summary>
    /// A delegation always hides its margin, whatever MargePct holds. Null here means nothing is
    /// shown.
    /// </summary>
    public decimal? MargeAffichee   => MasquerMarge ? null : MargePct;
    /// Prix de VENTE du vrac au gramme affiché dans le HUD. Null hors vrac, ou si le PU du lot
    /// SNIIV n'est pas encore résolu : on affiche alors un tiret, pas un faux « 0,0000 DA/g ».
    public decimal? PrixVracAffiche => IsVrac && PrixVrac is { } v && v > 0 ? v : null;
    /// Taux TVA formaté pour affichage : FNPP stocke en fraction (0,09), l'UI doit afficher 9%.
    public string TvaTexte => Tva == 0 ? "" : (Tva <= 1 ? Tva * 100 : Tva).ToString("0.##", Fr) + " %";

    /// Réclamation non encore réglée, sur l'entrée ouverte uniquement (résolu par le JOIN en amont).
    public bool EnReclamation => !string.IsNullOrWhiteSpace(Reclamation) && !ReclamationReglee;

    /// Date de péremption passée (comparaison en date pure, l'heure ne compte pas).
    public bool Perime => Expiration is { } d && d.Date < DateTime.Today;
    /// Expirera dans l'horizon critique (6 mois). Repris d'`ExpirationCloture` : un voyant qui
    /// ne prévient qu'au jour près du backstop ne sert à rien.
    public bool PerimeBientot => Expiration is { } d && !Perime && d.Date < DateTime.Today.AddMonths(6);
    /// Périmé avec encore du Restant : à retirer, c'est la seule alerte vraiment actionnable.
    public bool PerimeEnStock => Perime && Restant > 0;
    /// Périme sous 6 mois et encore vendable (Restant en stock). Même axe temporel qu'`Epuise` (6
    /// mois), en disjonction avec `Epuise` (le filtre du SQL est `> 0` vs `= 0`).
    public bool ProcheEnStock => PerimeBientot && Restant > 0;
    /// Actif pour une marge négative affichée : au-dessous de 0 %, et hors mode masquée (défense
    /// d'UI). Une marge EXACTEMENT nulle ne déclenche pas : 0 % n'est ni une perte (signal
    /// « Vendu à perte », MargePct < 0 côté SQL) ni un signal séparé ici.
    public bool MargeNegative => !MasquerMarge && MargePct is { } m && m < 0;

    private static string Court(string t, int max)
    {
        t = t.Replace('\n', ' ').Trim();
        // Cuts to max - 1 characters and adds a single ellipsis, so the result is never longer
        // than max: with max = 20, a 25-character text becomes its first 19 characters plus "…".
        // Line breaks become spaces before trimming, so a multi-line text stays on one line. max
        // must be at least 1, since AsSpan(0, max - 1) throws on a negative length.
        return t.Length <= max ? t : string.Concat(t.AsSpan(0, max - 1), "…");
    }

    /// Synthèse de la pastille d'état, purement décorative : un littéral dupliquerait le SQL,
    /// et une dérive entre les deux serait silencieuse. `Epuise` est volontairement absent : il
    /// reste porté par le voyant du Stock et par le filtre `≠ 0`, la pastille n'a pas à le
    /// répéter. Froid, psychotrope et marge négative ajoutés : ces trois signaux ne figuraient
    /// nulle part ailleurs quand leur surcharge de ligne a disparu.
    public string Signal
    {
        get
        {
            // Parts are added in a fixed order of priority: expiry, cold, controlled, loss, claim,
            // narrow margin, bulk. Changing the order changes how the badge reads.
            var parts = new List<string>();
            // The three expiry cases are exclusive, so at most one expiry entry appears. Expired
            // with stock left comes first, then expired with nothing left, then close to expiry.
            if (PerimeEnStock)
                parts.Add($"✕ Périmé · {FicheEntree.Qte(Restant)} à retirer");
            else if (Perime)
                parts.Add("✓ Périmé, tout vendu");
            else if (ProcheEnStock)
                // MM/yyyy, comme la ligne Péremption du panneau Produit, pas ISO.
                parts.Add($"◷ {Expiration:MM/yyyy} · reste {FicheEntree.Qte(Restant)}");
            // Cold, controlled class, loss and bulk are independent of each other and of expiry,
            // so each adds its own part.
            if (ChaineDuFroid) parts.Add("❄ Froid");
            if (!string.IsNullOrEmpty(Psychotrope)) parts.Add($"Ⓟ {Psychotrope}");
            if (MargeNegative) parts.Add("▼ Vendu à perte");
            // A settled claim never shows the pending form. The quantity appears only when it is
            // above zero, so a null or zero quantity gives the bare label.
            if (EnReclamation)
                parts.Add(QteReclamation is > 0 ? "⚠ Réclamation (" + FicheEntree.Qte(QteReclamation.Value) + " bte)" : "⚠ Réclamation");
            else if (!string.IsNullOrWhiteSpace(Reclamation))
                parts.Add("✓ Réclamation réglée");
            // Narrow margin is left out on cold-chain lines, because the cold signal already
            // stands for them in the badge.
            if (MargeEtroite && !ChaineDuFroid) parts.Add("≈ Marge étroite");
            if (IsVrac) parts.Add("Vrac");
            // Parts are joined with " · ". With no signal at all the text is empty, not null.
            return string.Join(" · ", parts);
        }
    }
}
