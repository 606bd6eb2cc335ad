using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Taux de TVA d'une ligne importée : 0 pour un médicament, le taux de la parapharmacie
/// pour un achat de parapharmacie, sinon le taux lu s'il correspond à ce taux.
/// </summary>
public static class TvaImport
{
    /// <summary>Taux de TVA de la parapharmacie.</summary>
    public const decimal TauxParapharmacie = 0.19m;

    /// <summary>Médicament : pas de TVA. Parapharmacie achetée : taux de la parapharmacie.
    /// Sinon, le taux lu sur la facture est interprété par <see cref="Lue"/>.</summary>
    public static decimal Taux(ProduitLite? produit, TypeEntree type, decimal lue)
    {
        // The medicine check comes first and wins over any parapharmacy flag or read rate.
        if (produit?.EstMedicament == true)
            return 0m;

        // The parapharmacy rate is forced only for purchases. Other entry types fall back to the
        // read rate.
        if (produit?.EstParapharmacie == true && type == TypeEntree.Facture)
            return TauxParapharmacie;

        return Lue(lue);
    }

    /// <summary>Le taux lu, s'il vaut 19 % (en fraction 0,19 ou en pourcentage 19), donne le
    /// taux de la parapharmacie ; toute autre lecture donne 0.</summary>
    public static decimal Lue(decimal lue)
    {
        // Accepts 0.19 ±0.005 or 19 ±0.5. For example, 18.6 gives 0.19, while 5.5 or 0.2 give 0.
        bool dansZoneOcr = Math.Abs(lue - TauxParapharmacie) < 0.005m || Math.Abs(lue - 19m) < 0.5m;

        return dansZoneOcr ? TauxParapharmacie : 0m;
    }
}
