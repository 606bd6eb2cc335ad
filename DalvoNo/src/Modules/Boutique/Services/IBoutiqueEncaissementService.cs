namespace DalvoNo.Modules.Boutique.Services;

/// <summary>Prépare l'encaissement d'une demande de la boutique en ligne (voir <see cref="BoutiqueEncaissementService"/>).</summary>
public interface IBoutiqueEncaissementService
{
    /// <summary>Lignes de vente à encaisser pour la demande, avec les écarts relevés.</summary>
    Task<PreparationEncaissement> PreparerAsync(Guid commandeId, CancellationToken ct = default);
}
