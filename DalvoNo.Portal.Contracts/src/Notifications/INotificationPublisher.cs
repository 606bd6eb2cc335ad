/*
 * Declares six immutable positional records, each bundling one event's values into a payload with
 * generated constructors and value-based equality.
 */
using System;

namespace DalvoNo.Portal.Contracts.Notifications;

public record RejetChifaData(int Nouveaux, int TotalAcorriger);
public record BordereauRegleData(string NumBord, string Centre, decimal Montant, string DatePaiement, int NbFactures);
public record InstanceCreeeData(string Assure, decimal Montant, string Motif, string Employe);
public record EchangeProposeData(Guid TransfertId, string ExpediteurNom, string Reference, decimal TotalNet, int NbLignes);
/// <summary>
/// MotifRefus is nullable, and the record does not check it against Acceptee.
/// </summary>
public record EchangeDecideData(Guid TransfertId, string DestinataireNom, string Reference, decimal TotalNet, bool Acceptee, string? MotifRefus);
public record StockSeuilAtteintData(Guid ProduitId, string NomProduit, decimal StockRestant, decimal Seuil);
