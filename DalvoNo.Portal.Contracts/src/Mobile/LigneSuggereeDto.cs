namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// One suggested reorder line. Parameters after PrixAchat have defaults, so new optional fields
/// must be appended after them to keep positional construction working; the equivalent-molecule
/// fields stay zero or null when no smoothing group covers the product. JoursDeCouverture defaults
/// to 0m rather than null, so callers cannot tell "not computed" from "no coverage".
/// NbEquivalentsEnStock is a subset of NbEquivalents and should never exceed it, while
/// NbEquivalentsMasques counts hidden equivalents kept out of the backend totals. DciLabel,
/// EquivalentsKind and CodeDci are null together when no smoothing group applies.
/// </summary>
public record LigneSuggereeDto(
    Guid ProduitId,
    string NomProduit,
    decimal QteSuggere,
    decimal QteStock,
    decimal VelociteMensuelle,
    decimal PrixAchat,
    decimal JoursDeCouverture = 0m,
    /// <summary>Fournisseur primaire du produit. Null = produit actif sans fournisseur
    /// (le mobile sera tenté de grouper ces lignes sous « Autre »).</summary>
    Guid? FournisseurId = null,
    /// <summary>Nom du fournisseur primaire pour l'affichage mobile.</summary>
    string? NomFournisseur = null,
    /// <summary>Dernier type de bonus reçu pour ce produit (null = aucune notation
    /// d'historique). Sert au mobile pour qualifier la ligne (« fantôme », « payant »,
    /// « gratuit », « encaissé », « méconnu »). Mirror de <see cref="TypeBonus"/>.</summary>
    TypeBonusMobile? DernierTypeBonus = null,
    /// <summary>Valeur du dernier bonus reçu (% ou unités gratuites selon le type).
    /// 0m si pas d'historique.</summary>
    decimal DernierValeurBonus = 0m,
    /// <summary>Nb d'équivalents [principe actif + cnk] résolus. 0 ⇒ pas de note DCI.</summary>
    int NbEquivalents = 0,
    /// <summary>Sous-ensemble des <see cref="NbEquivalents"/> présents en stock local.</summary>
    int NbEquivalentsEnStock = 0,
    /// <summary>Stock local total cumulé sur le principe actif (somme par produit).</summary>
    decimal QteStockDci = 0m,
    /// <summary>Rotation mensuelle cumulée sur le principe actif (somme par produit).</summary>
    decimal RotationDciMensuelle = 0m,
    /// <summary>Anchor affichable type « atorvastatine+amlodipine », null si pas de lisseur couvrant.</summary>
    string? DciLabel = null,
    /// <summary>Genesis du snapshot lisseur : « principe » (UseDciSmoothing=true, vrais
    /// équivalences thérapeutiques) ou « label » (fallback LabelKey partagé, type
    /// variantes). Null si pas de lisseur couvrant. Affiché en qualificatif sur la
    /// chip DCI : les listes « par principe » sont strictement plus précises que
    /// « par label » parce qu'alimentées par la chaîne ATC ou le CodeDci manuel.</summary>
    string? EquivalentsKind = null,
    /// <summary>Identité DCI stockée à la tolérance du lisseur dominant. Couvre
    /// aussi le CodeDci manuel (DCI du label embed en l'absence d'ATC). Sert
    /// de propriété d'ordonnancement secondaire dans le mobile pour partitionner
    /// les orphelins en sous-clusters DCI cohérents avant le split d'affichage.
    /// Null si pas de lisseur couvrant (cas pareil à <see cref="DciLabel"/>).</summary>
    string? CodeDci = null,
    /// <summary>Libellé de la référence princeps pour le <see cref="DciLabel"/>,
    /// résolu côté backend depuis ATC-règne D09_&lt;city&gt; (où city = région la plus
    /// fréquente de la DCI, normalisée any-place). Null ⇒ pas d'ATC D09 régional
    /// pour cette DCI, fallback mobile sur <c>DciLabel</c>. Sert l'affichage du
    /// bouton-set « PAR LABEL » quand on bascule sur le label, sans avoir à
    /// recomputer côté client.</summary>
    string? PrincepsLabel = null,
    /// <summary>Nb d'équivalents du groupe masqués (soft-hide V59+) — exclus des calculs
    /// du backend, rendus en badge « ↓ N » côté mobile pour pas perdre l'info.</summary>
    int NbEquivalentsMasques = 0);
