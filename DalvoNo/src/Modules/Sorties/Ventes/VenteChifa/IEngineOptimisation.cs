using DalvoNo.Models;
using System;
using System.Collections.Generic;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>
    /// Résultat d'optimisation pour une ligne
    /// </summary>
    public sealed record LigneOptimaleResult(
        Guid ProduitId,
        decimal Qte,
        LigneEntreeSet? LotChoisi,
        decimal MargeLigne,
        decimal MajSubLigne,      // Majoration substitution
        decimal MajLocalLigne,    // Majoration locale
        bool IsInfTR,
        bool IsRembourse,
        decimal MontantPS
    );

    /// <summary>
    /// Résultat complet de simulation
    /// </summary>
    public sealed record SimulationResult(
        List<LigneOptimaleResult> Lignes,
        decimal TotalMarge,
        decimal MontantFAE,
        decimal MontantMajoration,
        int TypeMajoration,
        decimal EnveloppeSub,
        decimal EnveloppeType2,
        decimal EnveloppeLocal,
        decimal BeneficeTotal
    );

    /// <summary>
    /// Information de justification d'un lot
    /// </summary>
    public sealed record JustificationLigne(
        Guid ProduitId,
        int LotChoisiId,
        string Raison,
        decimal MargeLigne,
        decimal MajSubLigne,          // Majoration substitution
        decimal MajLocalLigne,        // Majoration locale
        decimal MontantPS,
        bool IsInfTR,
        bool IsSubstitution,
        bool IsLocal
    );

}
