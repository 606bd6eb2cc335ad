namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Le levier MAR-02 : recherches sans résultat, par Wilaya.</summary>
public record AdminRechercheSansResultatDto(string Terme, string Wilaya, int Nb);

/// <summary>La Santé du marché : l'entonnoir national et la santé par Wilaya (MAR-02).</summary>
public record AdminSanteMarcheDto(
    AdminEntonnoirOffresDto Entonnoir,
    IReadOnlyList<AdminSanteWilayaDto> Wilayas,
    IReadOnlyList<AdminRechercheSansResultatDto> SansResultat);
