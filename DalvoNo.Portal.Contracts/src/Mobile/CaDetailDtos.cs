namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Ligne du détail du CA d'une période (une famille / un fournisseur / le total).</summary>
public record CaDetailLigneDto(string Libelle, decimal CA, decimal Achat, bool EstTotal);

/// <summary>Une section du détail du CA : ex. "Par famille produit".</summary>
public record CaDetailGroupeDto(string Titre, IReadOnlyList<CaDetailLigneDto> Lignes);
