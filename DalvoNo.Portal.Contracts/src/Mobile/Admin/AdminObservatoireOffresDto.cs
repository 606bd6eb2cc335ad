namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// L’entonnoir de l’Offre, vu par l’administrateur : visiteurs, inscriptions, comptes actifs,
/// fidèles, rétention hebdomadaire et répartition par canal.
/// </summary>
public record AdminEntonnoirOffresDto(
    int VisiteursPublics,
    int Inscriptions,
    int ComptesActifs,
    int Fideles,
    double ActifsParJour,
    int RetenusSemaine,
    int ActifsSemainePassee,
    IReadOnlyDictionary<string, int> ParCanal);

/// <summary>Une ligne du tableau sanitaire par wilaya.</summary>
public record AdminSanteWilayaDto(
    string Wilaya,
    int Inscrites,
    int Actives7j,
    int GrossistesDesservant,
    int OffresActives,
    int Vues7j,
    int Appels7j,
    int Demandes7j,
    double? DelaiMedianH,
    int Ventes30j,
    int RecherchesSansResultat7j,
    int SignalementsOuverts,
    string Feu);
