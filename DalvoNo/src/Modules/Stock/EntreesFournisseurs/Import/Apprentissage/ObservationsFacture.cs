using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;

/// <summary>En-tête lu sur la facture face à l'en-tête validé par l'utilisateur.</summary>
public sealed record EnTeteValide(
    string NomLu, string NumeroLu, string DateLue, string TypeLu, bool RemiseGlobaleLue, decimal RemiseLue,
    string Numero, DateTime Date, string Type, bool RemiseGlobale, decimal Remise);

public static class LibelleFacture
{
    /// <summary>Clé d'un libellé de ligne imprimé.</summary>
    public static string Normaliser(string libelle) => TextMatching.Normalize(libelle);
}

public static class ObservationsFacture
{
    /// <summary>
    /// Ce que la validation apprend : le nom imprimé du fournisseur, les libellés dont le produit a été
    /// choisi à la main, les montants corrigés (correction et indice) et les champs d'en-tête corrigés (indice).
    /// </summary>
    public static List<ObservationFacture> Observer(Guid fournisseurId, EnTeteValide enTete,
        IEnumerable<LigneValidee> lignes, ApprentissageFacture appris)
    {
        var obs = new List<ObservationFacture>();
        if (fournisseurId == Guid.Empty) return obs;
        if (!string.IsNullOrWhiteSpace(enTete.NomLu))
            obs.Add(new(ApprentissageFacture.NatureFournisseur, fournisseurId,
                ApprentissageFacture.CleNomFournisseur(enTete.NomLu), fournisseurId.ToString()));

        void Indice(string champ, string lu, string retenu)
        {
            if (!string.IsNullOrWhiteSpace(lu) && lu.Trim() != retenu.Trim())
                obs.Add(new(ApprentissageFacture.NatureIndice, fournisseurId, champ, $"lu « {lu} », corrigé en « {retenu} »"));
        }
        Indice("Numero", enTete.NumeroLu, enTete.Numero);
        if (enTete.RemiseGlobaleLue || enTete.RemiseGlobale)
            Indice("Remise", ApprentissageFacture.Format(enTete.RemiseLue), ApprentissageFacture.Format(enTete.Remise));

        foreach (var l in lignes)
        {
            var produit = l.Line.ProduitId;
            if (produit == Guid.Empty) continue;
            if (l.ProduitChoisiALaMain && !string.IsNullOrWhiteSpace(l.AiNomCommercial))
                obs.Add(new(ApprentissageFacture.NatureProduit, fournisseurId,
                    LibelleFacture.Normaliser(l.AiNomCommercial), produit.ToString()));
            if (l.ValeursLues is null) continue;
            foreach (var champ in ApprentissageFacture.ChampsCorrigeables)
            {
                var lu = l.ValeursLues.Valeur(champ);
                var retenu = ValeursLues.De(l.Line).Valeur(champ);
                if (lu == retenu) continue;
                obs.Add(new(ApprentissageFacture.NatureCorrection, fournisseurId,
                    ApprentissageFacture.CleCorrection(produit, champ, lu), ApprentissageFacture.Format(retenu)));
                Indice(champ, ApprentissageFacture.Format(lu), ApprentissageFacture.Format(retenu));
            }
        }
        return obs;
    }
}

public static class ValeursAttendues
{
    /// <summary>
    /// Motif quand un montant de la ligne diffère de celui de tous les derniers achats chez ce fournisseur
    /// (tous égaux entre eux) ; null sinon.
    /// </summary>
    public static string? Ecart(LigneEntreeSet ligne, IReadOnlyList<AchatPasse> passes)
    {
        if (passes.Count == 0) return null;
        var ecarts = new List<string>();
        void Comparer(string champ, decimal valeur, Func<AchatPasse, decimal> passe)
        {
            var habituel = passe(passes[0]);
            if (habituel > 0 && passes.All(p => passe(p) == habituel) && valeur != habituel)
                ecarts.Add($"{ApprentissageFacture.LibelleChamp(champ)} {valeur:0.##} (derniers achats : {habituel:0.##})");
        }
        Comparer("PrixHt", ligne.PrixHt, p => p.PrixHt);
        Comparer("Ppa", ligne.Ppa, p => p.Ppa);
        Comparer("Shp", ligne.Shp, p => p.Shp);
        return ecarts.Count == 0 ? null : "À vérifier : " + string.Join(", ", ecarts) + ".";
    }
}
