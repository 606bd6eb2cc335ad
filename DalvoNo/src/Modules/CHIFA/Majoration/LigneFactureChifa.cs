using System;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Une ligne de facture CHIFA.
/// </summary>
public sealed record LigneFactureChifa(
    string NumFact,
    string Nss,
    string Rang,
    DateTime Date,
    string CodeCnas);
