/*
 * Two immutable records describe a product's showcase line and its publication state, which is
 * computed from Motif alone.
 */
using System;

namespace DalvoNo.Modules.Boutique.Services;

public sealed record VitrineLigne(Guid ProduitId, decimal PrixAffiche, DisponibiliteVitrineLocale Disponibilite);

public sealed record EtatVitrineProduit(MotifNonPublie Motif, decimal? PrixAffiche, DisponibiliteVitrineLocale Disponibilite)
{
    /// <summary>
    /// True only when Motif equals Aucun; a null PrixAffiche does not affect it.
    /// </summary>
    public bool Publiable => Motif == MotifNonPublie.Aucun;
}
