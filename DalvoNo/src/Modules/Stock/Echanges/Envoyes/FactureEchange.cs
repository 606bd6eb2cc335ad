/*
 * Builds the printable invoice for an exchange of products sent to a partner pharmacy. Ouvrir
 * hands a deferred builder to the preview window. ConstruireAsync calls LireAsync with the context
 * factory, throws when the exchange row is gone, then passes the data to Document. LireAsync runs
 * three no-tracking queries on one context: the header with its partner, the lines, and the sender
 * pharmacy. Document lays out blocks in a fixed order: sender, recipient, lines table, totals,
 * optional observation and signatures.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

/// <summary>Facture d'un échange de produits envoyé à une officine partenaire.</summary>
public static class FactureEchange
{
    /// <summary>
    /// All number and month text is formatted with fr-FR, so amounts use a comma decimal separator
    /// whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Ouvre l'aperçu de la facture d'un échange.</summary>
    public static void Ouvrir(int sortieId)
    {
        // Only a non-positive id is rejected here. Whether the exchange exists is checked only
        // when the builder runs.
        if (sortieId <= 0)
            return;
        // The builder is a lambda, so the data is read only when the preview invokes it, and each
        // call gets its own new AppDbContext.
        ApercuFicheWindow.Ouvrir("Facture d'échange",
            () => ConstruireAsync(sortieId, () => new AppDbContext()));
    }

    /// <summary>Construit le document de la facture d'un échange, à partir de sa base locale.</summary>
    public static async Task<FicheDocument> ConstruireAsync(int sortieId,
        Func<AppDbContext> db)
    {
        // A null from LireAsync means no exchange row has this id, so the preview receives an
        // exception instead of an empty document.
        var donnees = await LireAsync(sortieId, db)
                      ?? throw new InvalidOperationException($"L'échange n°{sortieId} n'existe plus.");
        return Document(donnees);
    }

    /// <summary>Lit les données de la facture d'un échange dans la base locale.</summary>
    public static async Task<DonneesFactureEchange?> LireAsync(int sortieId, Func<AppDbContext> db)
    {
        // The context comes from the caller's factory and is disposed when the method returns,
        // after all three queries have used it.
        await using var context = db();
        // Partner fields are read through the navigation inside the projection, so the header and
        // the recipient details come back in a single query.
        var entete = await context.Set<SortieEchangeEnvoyeSet>().AsNoTracking()
            .Where(e => e.Id == sortieId)
            .Select(e => new
            {
                e.Date,
                e.TotalSortie,
                e.TotalRemise,
                e.TotalNet,
                e.Observation,
                NomDest = e.PharmaciePartenaireSet!.Nom,
                AdrDest = e.PharmaciePartenaireSet.Adresse,
                TelDest = e.PharmaciePartenaireSet.Telephone1,
                NifDest = e.PharmaciePartenaireSet.NIF,
                NisDest = e.PharmaciePartenaireSet.NIS,
                RcDest = e.PharmaciePartenaireSet.RC,
                AiDest = e.PharmaciePartenaireSet.AI
            })
            .FirstOrDefaultAsync();
        if (entete is null)
            return null;
        // Bulk lines (IsVrac) take their unit count and bulk price, other lines take Qte and
        // PrixVente. EnUnites carries that choice to Document, which appends " U". Lines are
        // ordered by Id.
        var lignes = await context.Set<LigneSortieSet>().AsNoTracking()
            .Where(l => l.SortieId == sortieId)
            .OrderBy(l => l.Id)
            .Select(l => new LigneFactureEchange
            {
                Designation = l.LigneEntreesSet.Produit.NomCommercial,
                Lot = l.LigneEntreesSet.Lot,
                Expiration = l.LigneEntreesSet.Expiration,
                Quantite = l.IsVrac ? l.QteUnites : l.Qte,
                EnUnites = l.IsVrac,
                PrixUnitaire = l.IsVrac ? l.PrixVrac : l.PrixVente,
                TypeBonus = l.TypeBonus,
                ValeurBonus = l.ValeurBonus,
                Total = l.TotalVente
            })
            .ToListAsync();
        // The sender is the pharmacy row with the smallest Id. If there is none, every sender
        // field is null and Responsable trims to an empty string, so Partie shows no fields for
        // the sender.
        var officine = await context.Set<OfficineSet>().AsNoTracking().OrderBy(o => o.Id)
            .FirstOrDefaultAsync();
        // The totals are taken as stored on the header and are not recomputed from the lines.
        return new DonneesFactureEchange
        {
            Numero = sortieId,
            Date = entete.Date,
            Expediteur = new PartieFactureEchange
            {
                Nom = officine?.NomOfficine,
                Responsable = $"{officine?.NomPharmacien} {officine?.PrenomPharmacien}".Trim(),
                Adresse = officine?.Adresse,
                Telephone = officine?.Telephone,
                Nif = officine?.Nif,
                Nis = officine?.Nis,
                Rc = officine?.Rc,
                Ai = officine?.Ai
            },
            Destinataire = new PartieFactureEchange
            {
                Nom = entete.NomDest,
                Adresse = entete.AdrDest,
                Telephone = entete.TelDest,
                Nif = entete.NifDest,
                Nis = entete.NisDest,
                Rc = entete.RcDest,
                Ai = entete.AiDest
            },
            Lignes = lignes,
            TotalBrut = entete.TotalSortie,
            TotalRemise = entete.TotalRemise,
            TotalNet = entete.TotalNet,
            Observation = entete.Observation
        };
    }

    /// <summary>Mise en page de la facture d'un échange en fiche document.</summary>
    public static FicheDocument Document(DonneesFactureEchange d)
    {
        var fiche = new FicheDocument
        {
            Titre = "Facture d'échange",
            SousTitre = $"N° {d.Numero} du {d.Date:dd/MM/yyyy}",
            NomFichier = $"Facture-echange-{d.Numero}-{d.Date:yyyy-MM-dd}"
        };

        fiche.Blocs.Add(new BlocTexte("Expéditeur", true, 10, false));
        fiche.Blocs.Add(Partie(d.Expediteur));
        fiche.Blocs.Add(new BlocTexte("Destinataire", true, 10, false));
        fiche.Blocs.Add(Partie(d.Destinataire));

        // The footer is singular below two lines: 0 gives "0 ligne", 1 gives "1 ligne" and 2 gives
        // "2 lignes".
        var table = new BlocTableau { HauteurLigne = 20, Pied = d.Lignes.Count < 2 ? $"{d.Lignes.Count} ligne" : $"{d.Lignes.Count} lignes", SiVide = "Aucune ligne sur cet échange." };
        // Columns are matched to row cells by position, so the seven columns here must stay in the
        // same order as the seven cells added below.
        table.Colonnes.Add(new ColonneFiche("Désignation", 38, AlignementFiche.Gauche));
        table.Colonnes.Add(new ColonneFiche("Lot", 13, AlignementFiche.Gauche));
        table.Colonnes.Add(new ColonneFiche("Péremption", 11, AlignementFiche.Centre));
        table.Colonnes.Add(new ColonneFiche("Qté", 8, AlignementFiche.Droite));
        table.Colonnes.Add(new ColonneFiche("Prix unitaire", 11, AlignementFiche.Droite));
        table.Colonnes.Add(new ColonneFiche("Bonus", 8, AlignementFiche.Droite));
        table.Colonnes.Add(new ColonneFiche("Total", 12, AlignementFiche.Droite));
        // A null expiration leaves its cell null. For quantities, 2.5 in units prints "2,5 U" and
        // 3 in packs prints "3".
        foreach (var l in d.Lignes)
            table.Lignes.Add(new[]
            {
                l.Designation,
                l.Lot,
                l.Expiration?.ToString("MM/yyyy", Fr),
                l.Quantite.ToString("0.##", Fr) + (l.EnUnites ? " U" : ""),
                Montant(l.PrixUnitaire),
                Bonus(l.TypeBonus, l.ValeurBonus),
                Montant(l.Total)
            });
        fiche.Blocs.Add(table);

        // A one-row table holding the header totals, each formatted by Montant.
        var totaux = new BlocTableau { HauteurLigne = 22 };
        totaux.Colonnes.Add(new ColonneFiche("Total brut (DA)", 1, AlignementFiche.Droite));
        totaux.Colonnes.Add(new ColonneFiche("Remise (DA)", 1, AlignementFiche.Droite));
        totaux.Colonnes.Add(new ColonneFiche("Net à payer (DA)", 1, AlignementFiche.Droite));
        totaux.Lignes.Add(new[] { Montant(d.TotalBrut), Montant(d.TotalRemise), Montant(d.TotalNet) });
        fiche.Blocs.Add(totaux);

        // The observation is added only when it contains non-whitespace text.
        if (!string.IsNullOrWhiteSpace(d.Observation))
            fiche.Blocs.Add(new BlocTexte("Observation : " + d.Observation, false, 9, false));
        fiche.Blocs.Add(new BlocSignatures("L'officine expéditrice", "L'officine destinataire"));
        return fiche;
    }

    /// <summary>
    /// Each label is added only when its value has text, so a missing NIF leaves no empty field.
    /// The recipient never sets Responsable, so "Pharmacien" appears only for the sender.
    /// </summary>
    private static BlocChamps Partie(PartieFactureEchange p)
    {
        var bloc = new BlocChamps();
        void Ajouter(string libelle, string? valeur)
        {
            if (!string.IsNullOrWhiteSpace(valeur))
                bloc.Ajouter(libelle, valeur);
        }

        Ajouter("Nom", p.Nom);
        Ajouter("Pharmacien", p.Responsable);
        Ajouter("Adresse", p.Adresse);
        Ajouter("Téléphone", p.Telephone);
        Ajouter("NIF", p.Nif);
        Ajouter("NIS", p.Nis);
        Ajouter("RC", p.Rc);
        Ajouter("AI", p.Ai);
        return bloc;
    }

    /// <summary>Montant formaté pour les documents (espace insécable des milliers remplacée).</summary>
    internal static string Montant(decimal valeur)
        => valeur.ToString("N2", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    /// <summary>Bonus d'une ligne vendue, vide s'il n'y en a pas.</summary>
    internal static string? Bonus(TypeBonus type, decimal valeur)
    {
        // A zero value means there is no bonus. The method returns null and the Bonus cell stays
        // empty.
        if (valeur == 0)
            return null;
        // The stored value goes through BonusUnite.VersSaisie with its type before formatting. A
        // result of 2.5 prints "2,5" and a result of 5 prints "5".
        var saisie = BonusUnite.VersSaisie(type, valeur).ToString("0.##", Fr);
        // UG_Qte gives "5 UG", UG_Pourcent gives "5 % UG", and any other type falls back to a
        // plain percentage such as "5 %".
        return type switch
        {
            TypeBonus.UG_Qte => $"{saisie} UG",
            TypeBonus.UG_Pourcent => $"{saisie} % UG",
            _ => $"{saisie} %"
        };
    }
}
