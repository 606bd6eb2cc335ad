using System.Globalization;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Règles métier d'éligibilité de la carte CHIFA. Logique isolée ici :
/// le code métier réel pourra remplacer ce service sans toucher à l'UI.
/// </summary>
public static class CarteChifaEligibilityService
{
    /// <summary>Seuil d'ordonnances sur la fenêtre glissante.</summary>
    public const int SeuilOrdonnances = 3;

    /// <summary>Fenêtre glissante en mois pour compter les ordonnances.</summary>
    public const int FenetreMois = 3;

    /// <summary>
    /// Analyse l'éligibilité du titulaire + ses ayants-droits (ceux dont le rang est renseigné).
    /// Droits illimités = tiers payant actif OU présence de traitements MC.
    /// </summary>
    public static List<CarteBeneficiaireEligibilite> Analyser(ClientFromChifa? carte, DateTime today)
    {
        var lignes = new List<CarteBeneficiaireEligibilite>();
        if (carte == null) return lignes;

        bool tiersPayant = carte.IsTiersPayant;
        bool aMilitaire = carte.Traitements != null && carte.Traitements.Any();
        bool illimite = tiersPayant || aMilitaire;
        string regime = tiersPayant ? "Tiers payant" : (aMilitaire ? "MC" : "-5000 DA");

        var personnes = new List<ClientFromChifa> { carte };
        if (carte.AyantsDroits != null)
            personnes.AddRange(carte.AyantsDroits.Where(a => a != null && !string.IsNullOrWhiteSpace(a.Rang)));

        foreach (var p in personnes)
            lignes.Add(Evaluer(p, carte, illimite, regime, today));

        return lignes;
    }

    private static CarteBeneficiaireEligibilite Evaluer(ClientFromChifa b, ClientFromChifa carte,
        bool illimite, string regime, DateTime today)
    {
        string rang = NormaliserRang(b.Rang);
        DateTime? fin = ParseDate(b.DateFinDroits);
        bool expire = fin.HasValue && fin.Value.Date < today.Date;

        int nb = CompterOrdonnances(carte.Ordonnances, rang, today);
        DateTime? derniere = DerniereOrdonnance(carte.Ordonnances, rang);

        bool ok;
        string etat;
        if (expire) { ok = false; etat = "Droits expirés"; }
        else if (illimite) { ok = true; etat = "Illimité"; }
        else if (nb < SeuilOrdonnances) { ok = true; etat = $"OK ({nb}/{SeuilOrdonnances})"; }
        else { ok = false; etat = $"Limite atteinte ({nb}/{SeuilOrdonnances})"; }

        return new CarteBeneficiaireEligibilite
        {
            Rang = string.IsNullOrWhiteSpace(b.Rang) ? "00" : b.Rang.Trim(),
            NomComplet = (b.Nom + " " + b.Prenom).Trim(),
            IsAssure = rang == "00",
            FinDroitsText = fin.HasValue ? fin.Value.ToString("dd/MM/yyyy")
                            : (string.IsNullOrWhiteSpace(b.DateFinDroits) ? "—" : b.DateFinDroits.Trim()),
            DroitsExpires = expire,
            Regime = regime,
            Illimite = illimite,
            NbOrdonnances = nb,
            Seuil = SeuilOrdonnances,
            PeutFacturer = ok,
            Etat = etat,
            DerniereOrdonnance = derniere.HasValue ? derniere.Value.ToString("dd/MM/yyyy") : "—",
        };
    }

    private static DateTime? DerniereOrdonnance(IEnumerable<OrdonnanceCarte>? ords, string rang)
    {
        if (ords == null) return null;
        DateTime? best = null;
        foreach (var o in ords)
        {
            if (o == null) continue;
            if (NormaliserRang(o.Rang) != rang) continue;
            var d = ParseDate(o.Date);
            if (!d.HasValue) continue;
            if (!best.HasValue || d.Value > best.Value) best = d;
        }
        return best;
    }

    /// <summary>
    /// Compte les ordonnances distinctes (par numéro de facture dédupliqué — le même numéro peut
    /// apparaître plusieurs fois pour des prestations distinctes) du bénéficiaire dans la fenêtre.
    /// </summary>
    private static int CompterOrdonnances(IEnumerable<OrdonnanceCarte>? ords, string rang, DateTime today)
    {
        if (ords == null) return 0;
        var depuis = today.Date.AddMonths(-FenetreMois);
        var distincts = new HashSet<string>();
        foreach (var o in ords)
        {
            if (o == null) continue;
            if (NormaliserRang(o.Rang) != rang) continue;
            var d = ParseDate(o.Date);
            if (!d.HasValue || d.Value.Date < depuis) continue;
            string cle = string.IsNullOrWhiteSpace(o.NumFacture) ? "D:" + d.Value.ToString("yyyyMMdd") : "F:" + o.NumFacture.Trim();
            distincts.Add(cle);
        }
        return distincts.Count;
    }

    /// <summary>Normalise un rang pour comparaison : numérique → 2 chiffres ("3"→"03"), sinon chaîne trimée, vide→"00".</summary>
    private static string NormaliserRang(string? rang)
    {
        if (string.IsNullOrWhiteSpace(rang)) return "00";
        rang = rang.Trim();
        return int.TryParse(rang, out int n) ? n.ToString("D2") : rang;
    }

    /// <summary>Parse robuste des formats de date du lecteur : dd/MM/yyyy, ddMMyyyy, yyyy-MM-dd.</summary>
    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        string[] fmts = { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy", "yyyy-MM-dd" };
        if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d;
        return null;
    }
}
