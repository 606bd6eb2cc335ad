using System;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>Un traitement chronique identifié (molécule × produit), avec l'état
/// consolidé de ses délivrances.</summary>
public sealed record TraitementChronique(
    string Molecule,
    string Produit,
    DateTime DerniereDelivrance,
    int Duree,
    DateTime Fin,
    decimal Qte,
    decimal Montant,
    int NbDelivrances)
{
    /// <summary>Détail affiché sous le libellé dans la liste : dernière
    /// délivrance, durée, fin, puis le nombre de délivrances consolidées.</summary>
    public string Detail =>
        $"délivré le {DerniereDelivrance:dd/MM/yyyy} · {Duree} j · fini le {Fin:dd/MM/yyyy}"
        + (NbDelivrances > 1 ? $" · {NbDelivrances} délivrances" : " · 1 délivrance");
}
