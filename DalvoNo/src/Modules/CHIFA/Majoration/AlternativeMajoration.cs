using System;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Alternative détectée pour un produit tueur. Préférée fortement ;
/// hors balayage libre — le balayage libre est réservé au devis.
/// </summary>
/// <param name="ProduitId">Identifiant du produit (MOD). <c>MemeProduit=true</c> → identique<br/>produit tueur (pool MUT), qu'on option pour maximiser la marge.</param>
/// <param name="Nom">Nom commercial.</param>
/// <param name="MemeProduit">Vrai si on option le produit identique.</param>
/// <param name="IsLocal">Vrai si produit local distribué — ciblage<br/>même divisions + MUT sinon, élargissement honnête, libellé explicite.</param>
/// <param name="TarifRef">Montant remboursement CNAS au moment de l'affichage<br/>(<c>LIB_PRODUIT_REF_TARIFAIRE</c>).</param>
/// <param name="PrixMin">Sous-bornes après optimisation (paliers<br/>déjà appliqués par le provider).</param>
/// <param name="PrixMax">Décimaux.</param>
/// <param name="Qte">Quantité.</param>
/// <param name="NbLots">Nombre de lots pour l'affichage du gain annuel
/// (×NbLots).</param>
public sealed record AlternativeMajoration(
    Guid ProduitId,
    string Nom,
    bool MemeProduit,
    bool IsLocal,
    decimal TarifRef,
    decimal PrixMin,
    decimal PrixMax,
    decimal Qte,
    int NbLots);
