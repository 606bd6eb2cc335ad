namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Stats profondeur "performance individuelle" (endpoint /mobile/stats/employes-profond).
/// </summary>
public record EmployesProfondStatsDto(
    DateOnly Du,
    DateOnly Au,
    /// <summary>Matrice employé × indicateur (cellules Niveau Bon/Attention/Critique).</summary>
    IReadOnlyList<MatriceEmployeDto> Matrice,
    /// <summary>Productivité horaire mentor (heures où mentor encaissait).</summary>
    IReadOnlyList<HeureProductiviteDto> ProductiviteHoraire,
    /// <summary>Cross-sell équipe.</summary>
    IReadOnlyList<CrossSellEmployeDto> CrossSell,
    /// <summary>Bénéfice par employé (CA × GM).</summary>
    IReadOnlyList<EmployeBarreDto> BeneficeParEmploye,
    /// <summary>CA total à risque péremption par employé.</summary>
    IReadOnlyList<EmployeBarreDto> CaProchePeremption,
    /// <summary>
    /// Synthèse fiscale (sera déplacé). Optional pour compat.
    /// </summary>
    SyntheseStatDto? Synthese = null,
    /// <summary>
    /// Détail des lignes à risque péremption par employé — utilisé par le drill-down
    /// 'Péremption' sur la carte vendeur (lots sensibles à placer en comptoir).
    /// </summary>
    IReadOnlyList<ProchePeremptionEmployeDto>? ProchePeremptionDetail = null);

/// <summary>Détail péremption pour un employé : ses lots près d'expirer.</summary>
public record ProchePeremptionEmployeDto(
    string Employe,
    decimal CaTotal,
    int NbLignes,
    IReadOnlyList<ProchePeremptionLigneDto> Lignes);

/// <summary>Une ligne péremption : produit + lot + date expiration + jours restants.</summary>
public record ProchePeremptionLigneDto(
    string Produit,
    string? Lot,
    DateOnly? Expiration,
    DateOnly DateVente,
    int JoursAvantPeremption,
    decimal Quantite,
    decimal CA);

/// <summary>Écart de fermeture de caisse (Z) — historique par session.</summary>
public record EcartSessionDto(
    /// <summary>Date de la session (yyyy-MM-dd).</summary>
    string Date,
    /// <summary>Nom de l'employé qui a fermé la session.</summary>
    string Employe,
    /// <summary>Numéro du poste de caisse.</summary>
    int Poste,
    /// <summary>Fond de caisse à l'ouverture.</summary>
    decimal Fond,
    /// <summary>Montant théorique attendu en caisse (CA espèces + fond).</summary>
    decimal Theorique,
    /// <summary>Montant réel compté lors de la fermeture.</summary>
    decimal Reel,
    /// <summary>Écart (Reel - Theorique). Positif = surplus, négatif = manquant.</summary>
    decimal Ecart);
