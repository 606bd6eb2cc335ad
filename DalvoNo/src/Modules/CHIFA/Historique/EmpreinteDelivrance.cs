namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Délivrance déjà facturée à l'officine : code CNAS et jour de délivrance. Égalité par valeur,
/// clé du rapprochement avec l'historique CNAS.
/// </summary>
public readonly record struct EmpreinteDelivrance(string CodeCnas, DateTime Jour);

/// <summary>Fiche d'un médicament de la base CHIFA : désignation composée et DCI.</summary>
public readonly record struct FicheMedicament(string Designation, string Dci);
