using System;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Une carte à surveiller sur le Patient'CHIFA : NSS, libellé, motif éventuel et date
/// d'ajout.
/// </summary>
public sealed record CarteSurveillee(
    string Nss,
    string Libelle,
    string? Motif,
    DateTime? AjouteLe);
