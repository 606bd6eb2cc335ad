using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>
/// Une ligne du comparatif fournisseurs (« A · comparatif »,
/// onglet et tooltip).
/// </summary>
public class ComparatifFournisseurEntry
{
    /// <summary>Id fournisseur.</summary>
    public Guid? FournisseurId { get; init; }
    public string Fournisseur { get; set; }
    public DateTime DernierAchat { get; init; }
    public decimal DernierTarif { get; set; }
    public TypeBonus DernierTypeBonus { get; init; }
    public decimal DerniereValeurBonus { get; init; }
    public decimal DernierNet { get; set; }
    /// <summary>
    /// Libellé de l'offre spéciale qui produit <see cref="DernierNet"/>.
    /// Null = net calculé depuis un achat passé.
    /// </summary>
    public string? OffreLibelle { get; set; }
    /// <summary>Meilleur net historique (achat le moins cher).</summary>
    public decimal MeilleurNet { get; set; }
    /// <summary>Nombre d'achats enregistrés chez ce fournisseur.</summary>
    public int NbAchats { get; init; }
    /// <summary>Mis en évidence dans le comparatif (net le plus bas).</summary>
    public bool EstLeMoinsCher { get; set; }
    /// <summary>Ligne du fournisseur actuellement choisi.</summary>
    public bool EstFournisseurChoisi { get; set; }

    public string DernierAchatStr => DernierAchat.ToString("dd/MM/yyyy");
    /// <summary>Dernier achat datant de plus de 60 jours.</summary>
    public bool EstAncien => (DateTime.Today - DernierAchat.Date).TotalDays > 60;
    public string DernierTarifStr => DernierTarif <= 0 ? "—" : DernierTarif.ToString("N2");
    public string DernierNetStr => DernierNet.ToString("N2");
    public string MeilleurNetStr => MeilleurNet.ToString("N2");
    public string BonusStr
    {
        get
        {
            if (!string.IsNullOrEmpty(OffreLibelle))
                return $"Offre : {OffreLibelle}";
            if (DerniereValeurBonus <= 0) return "—";
            var prefixe = DernierTypeBonus == TypeBonus.Remise_Pourcent ? "Remise " : "UG ";
            return prefixe + BonusUnite.Afficher(DernierTypeBonus, DerniereValeurBonus);
        }
    }
    /// <summary>
    /// Facteur de renormalisation de l’achat le plus récent (cf. <see cref="FacteurPieceDe"/>),
    /// appliqué aux nets des offres de ce fournisseur. 1 par défaut.
    /// </summary>
    public decimal FacteurPiece { get; set; } = 1m;

    /// <summary>
    /// Net d’un achat de l’historique recalculé pour la quantité <paramref name="q"/>,
    /// au même rapport prix d’achat / net tarif que l’achat d’origine.
    /// </summary>
    private static decimal NetA(AchatFournisseurHistoEntry d, decimal q)
    {
        // Without a list price there is no net to rescale, so the paid price is returned as is.
        if (d.PrixTarif <= 0) return d.PrixAchat;
        var qtePayee = CommandeRepository.QtePayeeDe(d.TypeBonus, d.ValeurBonus, d.Qte);
        var netTarif = LigneCommandeSet.NetParBoite(d.PrixTarif, d.TypeBonus, d.ValeurBonus, qtePayee);
        // rapport is the paid price over the list net, or 1 when the paid price is not lower; e.g.
        // paid 8.00 on a list net of 10.00 gives 0.8, applied to the recomputed net.
        var rapport = netTarif > 0 && d.PrixAchat < netTarif ? d.PrixAchat / netTarif : 1m;
        // Free units scale with the requested quantity only for UG_Qte with a paid quantity above
        // zero; a percentage discount is reused unchanged.
        var valeurA = d.TypeBonus == TypeBonus.UG_Qte && qtePayee > 0
            ? LigneCommandeSet.GratuitesOffre(q, d.ValeurBonus, qtePayee)
            : d.ValeurBonus;                                               // remise : direct
        return LigneCommandeSet.Arrondi(
            LigneCommandeSet.NetParBoite(d.PrixTarif, d.TypeBonus, valeurA, q) * rapport);
    }

    /// <summary>
    /// Facteur de renormalisation d’un achat de l’historique, i.e.
    /// <c>prix d’achat / net tarif</c> borné entre 0,5 et 1 ; 1 sans tarif ou si le
    /// prix d’achat n’est pas inférieur au net tarif.
    /// </summary>
    private static decimal FacteurPieceDe(AchatFournisseurHistoEntry d)
    {
        if (d.PrixTarif <= 0) return 1m;
        var qtePayee = CommandeRepository.QtePayeeDe(d.TypeBonus, d.ValeurBonus, d.Qte);
        var netTarif = LigneCommandeSet.NetParBoite(d.PrixTarif, d.TypeBonus, d.ValeurBonus, qtePayee);
        // The ratio is clamped to 0.5..1, so an offer net is never cut by more than half; e.g.
        // paid 4.00 on a list net of 10.00 gives 0.5, not 0.4.
        return netTarif > 0 && d.PrixAchat < netTarif
            ? Math.Clamp(d.PrixAchat / netTarif, 0.5m, 1m)
            : 1m;
    }

    /// <summary>
    /// Met en comparaison la dernière commande de chaque fournisseur — compare les
    /// grossistes (net, date), PAS historique vs offres. Les offres
    /// passent par <see cref="Construire(IEnumerable{AchatFournisseurHistoEntry}, Guid?, decimal?, IEnumerable{PromotionGrossisteSet}, IReadOnlyCollection{Guid}, Func{Guid,string})"/>.
    /// Le plus économique : net minimal (cf. <see cref="DernierNet"/>), tri par date
    /// décroissante si net ex æquo.
    /// </summary>
    public static List<ComparatifFournisseurEntry> Construire(
        IEnumerable<AchatFournisseurHistoEntry> historique,
        Guid? fournisseurChoisi,
        decimal? qteLigne = null)
    {
        var liste = new List<ComparatifFournisseurEntry>();
        // Purchases at price zero or below are dropped before grouping; purchases without a
        // supplier id fall together under Guid.Empty.
        foreach (var g in historique
            .Where(h => h.PrixAchat > 0)
            .GroupBy(h => h.FournisseurId ?? Guid.Empty))
        {
            // Groups from GroupBy are never empty, so First cannot throw.
            var dernier = g.OrderByDescending(h => h.Date).First();
            var entree = new ComparatifFournisseurEntry
            {
                FournisseurId = dernier.FournisseurId,
                Fournisseur = dernier.FournisseurStr,
                DernierAchat = dernier.Date,
                DernierTarif = dernier.PrixTarif,
                DernierTypeBonus = dernier.TypeBonus,
                DerniereValeurBonus = dernier.ValeurBonus,
                DernierNet = qteLigne is > 0 ? NetA(dernier, qteLigne.Value) : dernier.PrixAchat,
                FacteurPiece = FacteurPieceDe(dernier),
                MeilleurNet = g.Min(h => h.PrixAchat),
                NbAchats = g.Count(),
                EstFournisseurChoisi = fournisseurChoisi.HasValue && dernier.FournisseurId == fournisseurChoisi,
            };
            liste.Add(entree);
        }
        liste = liste
            .OrderBy(c => c.DernierNet)
            .ThenByDescending(c => c.DernierAchat)
            .ToList();
        // A single row is never flagged as cheapest, because there is nothing to compare it with.
        if (liste.Count > 1)
            liste[0].EstLeMoinsCher = true;
        return liste;
    }

    /// <summary>
    /// Variante : fusionne les offres spéciales en cours dans le
    /// comparatif, marque le moins cher net réel après barèmes et gère la rupture.
    /// </summary>
    public static List<ComparatifFournisseurEntry> Construire(
        IEnumerable<AchatFournisseurHistoEntry> historique,
        Guid? fournisseurChoisi,
        decimal? qteLigne,
        IEnumerable<PromotionGrossisteSet>? offres,
        IReadOnlyCollection<Guid>? enRupture = null,
        Func<Guid, string>? nomDe = null)
    {
        var liste = Construire(historique, fournisseurChoisi, qteLigne);
        // A null offer list is treated as empty; only offers valid today take part.
        var offresValables = offres?.Where(o => o.EstValable(DateTime.Today)).ToList() ?? new List<PromotionGrossisteSet>();
        // With no line quantity, offers are priced for one box, and an offer tier is only reached
        // when this quantity is at or above PalierMin.
        var q = qteLigne is > 0 ? qteLigne.Value : 1m;

        // Offres avec fournisseur non présent dans l’historique : ajoute une ligne stub
        // pour qu’elle puisse gagner le « MoinsCher » (cas réel : la pharmacie ne commande jamais chez ce grossiste mais l’offre est le meilleur deal du jour).
        foreach (var fournOffre in offresValables
            .Where(o => o.PrixTarif != null && o.PrixTarif > 0 && q >= o.PalierMin)
            .Select(o => o.FournisseurId)
            .Distinct()
            .Where(fo => !liste.Any(e => e.FournisseurId == fo)))
        {
            // The stub row starts at net 0, so the first positive offer net always replaces it;
            // stubs that get no net are removed further down.
            liste.Add(new ComparatifFournisseurEntry
            {
                FournisseurId = fournOffre,
                Fournisseur = (nomDe?.Invoke(fournOffre) ?? "Grossiste") + " (offre)",
                DernierAchat = DateTime.Today,
                DernierNet = 0,
                MeilleurNet = 0,
                EstFournisseurChoisi = fournisseurChoisi == fournOffre,
            });
        }

        foreach (var e in liste)
        {
            // Sans tarif connu ni offre tarifée chez ce grossiste, aucun net d’offre
            // ne peut être calculé pour la ligne.
            if (e.DernierTarif <= 0 && !offresValables.Any(o => o.FournisseurId == e.FournisseurId && o.PrixTarif > 0))
                continue;
            // Offer nets get the same factor as the supplier's latest purchase; stub rows keep the
            // default of 1.
            var facteurPiece = e.FacteurPiece;
            foreach (var o in offresValables
                .Where(o => o.FournisseurId == e.FournisseurId && q >= o.PalierMin))
            {
                // An offer without its own list price falls back on the last known list price for
                // this supplier.
                var tarifSource = o.PrixTarif is > 0 ? o.PrixTarif.Value : e.DernierTarif;
                if (tarifSource <= 0) continue;
                var gratuites = o.TypeBonus == TypeBonus.UG_Qte
                    ? LigneCommandeSet.GratuitesOffre(q, o.ValeurBonus, o.BoitesPayees)
                    : o.ValeurBonus;                    // RemisePct : direct
                // RemiseSupplementaire is a fraction; e.g. 0.05 on a box net of 10.00 with factor
                // 1 gives 9.50 before rounding.
                var netOffreRaw = LigneCommandeSet.NetParBoite(tarifSource, o.TypeBonus, gratuites, q)
                                  * (1 - o.RemiseSupplementaire)
                                  * facteurPiece;  // même facteur que l’achat de référence
                var netOffre = LigneCommandeSet.Arrondi(netOffreRaw);
                if (netOffre <= 0) continue;
                // Quand l’offre produit un meilleur net,
                // elle devient la source affichée de la ligne.
                if (e.DernierNet <= 0 || netOffre < e.DernierNet)
                {
                    e.DernierNet = netOffre;
                    e.OffreLibelle = o.Libelle;
                    // Only rows that had no best net yet take the offer net; a historical best net
                    // is kept even when the offer is lower.
                    if (e.MeilleurNet <= 0) e.MeilleurNet = netOffre;
                    if (o.PrixTarif is > 0 && e.DernierTarif <= 0) e.DernierTarif = o.PrixTarif.Value;
                }
            }
        }
        // Retire les lignes qui restent à net=0 même avec l’offre fusionnée:
        // fournisseurs sans tarif, sans historique, sans offre matching la qte.
        liste.RemoveAll(e => e.DernierNet <= 0);
        var rupture = enRupture ?? System.Array.Empty<Guid>();
        // Lignes en rupture : labellisées, rangées en queue, jamais cochées "Option la plus avantageuse".
        foreach (var e in liste.Where(e => e.FournisseurId is Guid id && rupture.Contains(id)))
            e.Fournisseur += " — rupture";
        // false sorts before true, so available suppliers come first and out-of-stock ones go
        // last.
        liste = liste
            .OrderBy(c => c.FournisseurId is Guid id && rupture.Contains(id)) // dispos d’abord, ruptures en queue
            .ThenBy(c => c.DernierNet)
            .ThenByDescending(c => c.DernierAchat)
            .ToList();
        foreach (var e in liste)
            e.EstLeMoinsCher = false;
        // Le moins cher retenu est disponible et, sans offre, acheté il y a au plus 60 jours.
        var meilleur = liste.FirstOrDefault(e => (e.FournisseurId is not Guid id || !rupture.Contains(id))
            && (!e.EstAncien || e.OffreLibelle != null));
        // With a single row no flag is set, which matches the first overload.
        if (liste.Count > 1 && meilleur != null)
            meilleur.EstLeMoinsCher = true;
        return liste;
    }
}
