using System;

namespace DalvoNo.Models;

/// <summary>
/// Ligne d'audit d'une vente (quand/quoi/avant/après…).
/// <see cref="Transaction"/> regroupe les lignes d'une même écriture.
/// </summary>
public class SortieEvenementSet
{
    public long Id { get; set; }
    /// <summary>
    /// This is the sale being audited. AutreSortieId holds a second outflow when one is involved.
    /// </summary>
    public int SortieId { get; set; }
    public DateTime Date { get; set; }

    public bool Identifie { get; set; }

    public string Nature { get; set; }

    public string Type { get; set; }

    /// <summary>Libellé du champ modifié.</summary>
    public string Champ { get; set; }

    /// <summary>Valeur avant modification.</summary>
    public string Avant { get; set; }

    /// <summary>Valeur après modification.</summary>
    public string Apres { get; set; }

    public string Detail { get; set; }

    /// <summary>Libellé du produit concerné.</summary>
    public string Produit { get; set; }

    /// <summary>Numéro de lot concerné.</summary>
    public string Lot { get; set; }

    /// <summary>
    /// This is null when no employee is recorded.
    /// </summary>
    public int? EmployeId { get; set; }

    public int? LigneSortieId { get; set; }

    public int? AutreSortieId { get; set; }

    /// <summary>Regroupe toutes les lignes d'une même écriture.</summary>
    public long Transaction { get; set; }
}
