using System;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>Une délivrance de traitement chronique.</summary>
public sealed record DelivranceChronique(
    string NumAssure,
    string Rang,
    string CodeCnas,
    string Molecule,
    string Produit,
    DateTime Date,
    int Duree,
    decimal Qte,
    decimal Montant,
    string? Prescripteur,
    string? CodeSp);
