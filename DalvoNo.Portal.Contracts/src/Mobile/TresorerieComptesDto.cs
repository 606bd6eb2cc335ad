using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Solde courant d'un compte de trésorerie avec indicateur de dépassement plafond.</summary>
public record CompteSoldeDto(
    string  Nom,
    decimal Solde,
    decimal Plafond,
    bool    Depassement
);

/// <summary>Échéance de paiement fournisseur, avec indicateur de dépassement.</summary>
public record EcheanceFournisseurDto(
    string   Nom,
    decimal  Solde,
    DateOnly Echeance,
    int      JoursRetard,
    bool     EstDepassee
);
