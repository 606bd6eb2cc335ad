using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Préparation en attente côté Flutter (écran « Validation en attente »).</summary>
/// <param name="Id">Identifiant de la Vente source côté Portal</param>
/// <param name="Forme">Forme de la préparation</param>
/// <param name="CodeBarre">Code-barres du produit fini</param>
/// <param name="Expiration">Date de péremption du lot</param>
/// <param name="Patient">Nom du client</param>
/// <param name="TotalNet">Total actuel de la vente</param>
/// <param name="Composition">« Qte x NomProduit » par ligne</param>
public record PreparationEnAttenteDto(
    int Id,
    string Forme,
    string? CodeBarre,
    DateTime? Expiration,
    string Patient,
    decimal TotalNet,
    IReadOnlyList<string> Composition);

/// <summary>Demande d'annulation d'une opération de caisse : identifiant de l'opération
/// et raison facultative.</summary>
public record AnnulerOperationCaisseRequest(int OperationId, string? Raison = null);

/// <summary>Réponse de l'annulation : id de la contrepassation créée + avertissement éventuel.</summary>
public record AnnulationOperationCaisseDto(int ContrepassationId, string? Avertissement);

/// <summary>Demande de commande pour un produit hors-stock, destinée au flow mobile du client.</summary>
public record CommandeClientRequest(
    System.Guid ProduitId,
    decimal Qte,
    string? NomClient = null,
    string? Telephone = null,
    string? Commentaire = null,
    int? ClientId = null);

/// <summary>Réponse simple de création commande client (compat Flutter).</summary>
public record CommandeClientCreeeDto(int Id);

/// <summary>Service de pharmacie (consultation, soin, vaccination...) tel qu'exposé par Flutter.</summary>
public record ServicePharmacieDto(int Id, string Nom, decimal Prix);
