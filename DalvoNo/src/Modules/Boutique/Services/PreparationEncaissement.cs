using System.Collections.Generic;
using DalvoNo.Models;
namespace DalvoNo.Modules.Boutique.Services;

/// <summary>Une incohérence relevée en préparant l'encaissement, à soumettre au commis.</summary>
public sealed record ProblemeEncaissement(string Produit, string Raison);

/// <summary>Le résultat d'une préparation : les unités réellement détenues pour la
/// commande, les incohérences rencontrées, le montant demandé et le montant préparé.</summary>
public sealed record PreparationEncaissement(
    IReadOnlyList<LigneSortieLibreSet> Lignes,
    IReadOnlyList<ProblemeEncaissement> Problemes,
    decimal MontantDemande,
    decimal MontantPrepare)
{
    /// <summary>Vrai si aucune ligne n'a pu être préparée.</summary>
    public bool RienAPreparer => Lignes.Count == 0;

    /// <summary>Vrai si le montant préparé diffère du montant demandé, arrondis au centime.</summary>
    public bool MontantADerive => decimal.Round(MontantDemande, 2) != decimal.Round(MontantPrepare, 2);
}
