namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Le levier : recherches sans résultat, par Wilaya.</summary>
public record AdminRechercheSansResultatDto(string Terme, string Wilaya, int Nb);

/// <summary>La Santé du marché : l'entonnoir national et la santé par Wilaya.</summary>
public record AdminSanteMarcheDto(
    AdminEntonnoirOffresDto Entonnoir,
    IReadOnlyList<AdminSanteWilayaDto> Wilayas,
    IReadOnlyList<AdminRechercheSansResultatDto> SansResultat);
