using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Produit tueur — état de la lecture. Ligne affichée dans la
/// synthèse avec cases d'option LYNX (surligné MUT).
/// </summary>
/// <param name="ProduitId">Identifiant du produit (MOD).</param>
/// <param name="Nom">Nom commercial.</param>
/// <param name="CodeCnas">Code CNAS (indirection LPP, onglet MAJ à<br/>créer par l'utilisateur).</param>
/// <param name="Dci">⚠ Nommage : colonne<br/>physique <c>NOM_GENERIQUE</c>, onglet Access <c>MAJ_T_NomGenerique</c> ;<br/>contradiction résolue au profit d'Access. Champ<br/>optionnel — null toléré.</param>
/// <param name="Noeud">Nœud thérapeutique (ATC) — scope alternatif.</param>
/// <param name="Raison">Raison d'affichage (disponibilité plus marquée que<br/>majoration pour la couverture de service).</param>
/// <param name="TarifRef">Montant remboursement CNAS affiché.</param>
/// <param name="PrixMin">Sous-bornes avant optimisation.</param>
/// <param name="PrixMax">Sous-bornes avant optimisation.</param>
/// <param name="Qte">Quantité.</param>
/// <param name="NbLots">Nombre de lots pour l'affichage du coût annualisé.</param>
/// <param name="IsLocal">Vrai si produit local distribué</param>
/// <param name="AuPanier">Vrai si l'option (produit identique ou alternative)<br/>est entrée au panier pour remplacer le produit. L'analyse est<br/>produit-scoped → AucunProduitTueur — RupturePossible.</param>
/// <param name="Alternatives">Alternatives détectées (produit identique si<br/>option proposée, puis substituts par nœud thérapeutique + CNAS).</param>
public sealed record ProduitTueur(
    System.Guid ProduitId,
    string Nom,
    string CodeCnas,
    string Dci,
    string Noeud,
    RaisonTueur Raison,
    decimal TarifRef,
    decimal PrixMin,
    decimal PrixMax,
    decimal Qte,
    int NbLots,
    bool IsLocal,
    bool AuPanier,
    IReadOnlyList<AlternativeMajoration> Alternatives)
{
    /// <summary>Écart (prix pratiqué max − tarif) pour la case d'option.<br/>Calculé sur remboursement CNAS (décimal complet), jamais sur le montant<br/>affiché entier. Pour les ruptures, non défini ici (la case d'option<br/>présente les alternatives seulement).</summary>
    public decimal Ecart => Raison == RaisonTueur.Majoration
        ? PrixMax - TarifRef
        : 0m;

    /// <summary>Alternatives proposées à l'option.</summary>
    public bool AAlternative => Alternatives.Count > 0;
}
