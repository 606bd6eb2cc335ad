namespace DalvoNo.Modules.Boutique.Services;

/// <summary>Construit la vitrine publiée sur la boutique en ligne et diagnostique chaque produit.</summary>
public interface IVitrinePublicationService
{
    /// <summary>Produits publiables, triés par identifiant.</summary>
    Task<IReadOnlyList<VitrineLigne>> ConstruireAsync(CancellationToken ct = default);

    /// <summary>État évalué de chaque produit demandé.</summary>
    Task<IReadOnlyDictionary<Guid, EtatVitrineProduit>> DiagnostiquerAsync(IEnumerable<Guid> produitIds, CancellationToken ct = default);

    /// <summary>Empreinte de la vitrine, indépendante de l'ordre des lignes.</summary>
    string Empreinte(IReadOnlyList<VitrineLigne> lignes);
}
