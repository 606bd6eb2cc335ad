using System;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// Attacher un produit du référentiel catalogue à l'offre, avec son type.
public record AdminAttacherProduitRequest(Guid ProduitId, AdminTypeProduitOffre Type);

/// Masquer / réafficher une ligne, avec un motif facultatif.
public record AdminMasquerLigneRequest(bool Masquer, string? Motif);

/// <summary>
/// Request asking an offer's owner for explanations; the single Question field carries the whole
/// text sent, with no reason code or target line attached.
/// </summary>
public record AdminExplicationsRequest(string Question);

/// Signalement d'une offre reçu d'une pharmacie (onglet Signalements).
public record AdminSignalementOffreDto(
    int Id,
    int OffreId,
    string OffreTitre,
    bool OffreEnLigne,
    string Grossiste,
    string Produit,
    AdminMotifSignalementOffre Motif,
    string MotifLibelle,
    bool MotifGrave,
    string? Commentaire,
    string Pharmacie,
    AdminStatutSignalementOffre Statut,
    DateTime CreeLeUtc,
    DateTime? TraiteLeUtc,
    string? TraitePar);

/// Onglet Signalements : file paginée des signalements + compteur nouveaux (badge).
public record AdminSignalementsOffresDto(int NbNouveaux, AdminPage<AdminSignalementOffreDto> Page);

/// Traitement d'un signalement par le bureau : la décision est le nouveau statut.
public record AdminTraiterSignalementOffreRequest(AdminStatutSignalementOffre Decision);

/// Retrait de l'offre (onglet Informations), avec son motif.
public record AdminRetraitOffreRequest(string Motif);
