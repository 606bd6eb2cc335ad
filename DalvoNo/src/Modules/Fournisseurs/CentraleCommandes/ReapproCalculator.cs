namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>Quantités de réapprovisionnement : besoin sur l'horizon et part payée sous unités gratuites.</summary>
public static class ReapproCalculator
{
    /// <summary>Besoin de l'horizon (ventes + instances) moins le stock et ce qui est déjà en commande ;
    /// arrondi à l'unité supérieure, ou à la plus proche « au plus juste ».</summary>
    public static decimal SuggestionDirecte(decimal velocite, int jours, decimal stock, decimal enCommande, decimal instances, bool arrondiJuste)
    {
        var besoin = velocite * jours + instances - Math.Max(stock, 0m) - enCommande;
        if (besoin <= 0m) return 0m;
        return arrondiJuste ? Math.Round(besoin, MidpointRounding.AwayFromZero) : Math.Ceiling(besoin);
    }

    /// <summary>Boîtes à payer pour recevoir <paramref name="besoin"/> avec les gratuités :
    /// une offre « payees + gratuites » (gratuités entières par tranche), sinon un pourcentage d'UG.</summary>
    public static decimal QteAPayerPourRecevoir(decimal besoin, decimal ugPourcent, decimal gratuites, decimal payees)
    {
        if (besoin <= 0m) return 0m;
        if (payees > 0m && gratuites > 0m)
        {
            var qte = Math.Ceiling(besoin * payees / (payees + gratuites));
            while (qte + DalvoNo.Models.LigneCommandeSet.GratuitesOffre(qte, gratuites, payees) < besoin) qte++;
            return qte;
        }
        return Math.Ceiling(besoin / (1m + Math.Max(ugPourcent, 0m)));
    }
}
