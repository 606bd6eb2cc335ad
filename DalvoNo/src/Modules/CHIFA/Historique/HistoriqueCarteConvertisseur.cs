using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Convertit les délivrances inscrites sur la puce de la carte (carte V2) en entrées de
/// l'historique unifié. Une délivrance dont la facture figure déjà dans la base de l'officine
/// n'est pas reprise ; les autres forment un passage par facture (ou, sans numéro, par jour et
/// officine), marqué « autre pharmacie » quand le code PS n'est pas celui de l'officine.
/// </summary>
public static class HistoriqueCarteConvertisseur
{
    public static List<HistoriqueVenteEntry> Convertir(
        IEnumerable<DelivranceCarte> delivrances,
        string? rang,
        string? codePsOfficine,
        IEnumerable<string> facturesLocales,
        IReadOnlyDictionary<string, string>? noms,
        IReadOnlyDictionary<string, FicheMedicament>? fiches)
    {
        var resultat = new List<HistoriqueVenteEntry>();
        if (delivrances is null)
            return resultat;

        rang = rang?.Trim();
        codePsOfficine = codePsOfficine?.Trim();
        var locales = new HashSet<string>((facturesLocales ?? []).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

        var retenues = delivrances
            .Where(d => d != null && !string.IsNullOrWhiteSpace(d.NumEnr))
            // Sans rang demandé, toutes les délivrances de la carte sont reprises.
            .Where(d => string.IsNullOrEmpty(rang) || string.Equals(d.Rang?.Trim(), rang, StringComparison.OrdinalIgnoreCase))
            .Where(d => string.IsNullOrWhiteSpace(d.NumFacture) || !locales.Contains(d.NumFacture.Trim()));

        var groupes = retenues.GroupBy(d => (
            Facture: d.NumFacture?.Trim() ?? string.Empty,
            Jour: HistoriqueCnasConvertisseur.ParseDate(d.DateDeliv),
            CodePs: d.CodePs?.Trim() ?? string.Empty,
            Rang: d.Rang?.Trim() ?? string.Empty));

        foreach (var g in groupes)
        {
            var date = g.Key.Jour ?? HistoriqueCnasConvertisseur.ParseDate(g.First().DatePresc) ?? default;
            var autre = g.Key.CodePs.Length > 0 && !string.IsNullOrEmpty(codePsOfficine)
                        && !string.Equals(g.Key.CodePs, codePsOfficine, StringComparison.OrdinalIgnoreCase);
            string? nom = null;
            noms?.TryGetValue(g.Key.Rang, out nom);

            resultat.Add(new HistoriqueVenteEntry
            {
                Cle = $"carte:{g.Key.Facture}:{date:yyyy-MM-dd}:{g.Key.CodePs}:{g.Key.Rang}",
                NumeroFacture = g.Key.Facture.Length > 0 ? g.Key.Facture : null,
                Date = date,
                Beneficiaire = nom,
                Rang = g.Key.Rang.Length > 0 ? g.Key.Rang : null,
                DepuisCarte = true,
                EstAutreOfficine = autre,
                CodePsPharmacie = g.Key.CodePs.Length > 0 ? g.Key.CodePs : null,
                Lignes = g.Select(d =>
                {
                    var code = d.NumEnr!.Trim();
                    var fiche = default(FicheMedicament);
                    var trouvee = fiches is not null && fiches.TryGetValue(code, out fiche);
                    return new HistoriqueLigneEntry
                    {
                        CleProduit = code,
                        CodeCnas = code,
                        Produit = trouvee && !string.IsNullOrWhiteSpace(fiche.Designation) ? fiche.Designation : "Code CNAS " + code,
                        Dci = trouvee ? fiche.Dci : null,
                        Qte = d.Qte,
                        PrixUnitaire = d.Ppa,
                        Duree = (int)Math.Round(d.Duree),
                        Posologie = d.Posologie,
                        DateDelivrance = g.Key.Jour,
                        // La puce ne donne pas les parts : montants inconnus.
                        MontantsConnus = false,
                        Rembourse = true,
                    };
                }).OrderBy(l => l.Produit).ToList(),
            });
        }

        return resultat.OrderByDescending(e => e.Date).ToList();
    }
}
