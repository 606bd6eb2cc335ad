using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Fabrique l'ENTITÉ <c>EntreeFournisseurSet</c> de résultat, en <strong>mémoire seulement</strong>,
/// à partir d'un rapprochement. Le rapprochement lui-même est fait par
/// <see cref="InvoiceMatcher"/> qui produit le <see cref="MatchedInvoice"/> d'entrée —
/// ici on se contente de transposer fidèlement.
///
/// Ne persiste rien, n'écrit pas sur disque, ne charge aucun catalogue : l'appelant
/// passe le rapprochement déjà résolu.
/// </summary>
public static class InvoiceMaterializer
{
    /// <summary>
    /// Construit l'entrée de résultat en mémoire.
    ///
    /// <paramref name="depotId"/> est le dépôt choisi par l'utilisateur pour les lignes.
    /// Défaut 1.
    /// </summary>
    public static EntreeFournisseurSet Build(MatchedInvoice match, int depotId = 1)
    {
        // Build only copies what is in the match; it never looks up the catalogue again.
        ArgumentNullException.ThrowIfNull(match);
        var parsed = match.Source;

        EntreeFournisseurSet header = new()
        {
            Numero = parsed.Numero ?? string.Empty,
            DateEntree = ParseDate(parsed.DateEntree) ?? DateTime.Now,
            TypeEntree = ParseTypeEntree(parsed.TypeEntree),
            TotalNetFacture = parsed.TotalNet
        };

        if (parsed.IsRemiseGlobale)
        {
            header.IsRemiseGlobal = true;
            header.TotalRemiseGlobal = parsed.TotalRemise;
        }

        // Fournisseur résolu → identifiant et nom du référentiel ; sinon on garde le
        // nom extrait de la facture, sans identifiant.
        var resolved = match.Fournisseur.Resolved;
        // The catalogue name replaces the extracted name whenever the supplier is resolved, so the
        // stock entry shows the internal spelling.
        if (resolved is not null)
        {
            header.FournisseurId = resolved.Id;
            header.NomFournisseur = resolved.Nom;
        }
        else if (!string.IsNullOrWhiteSpace(parsed.Fournisseur?.Nom))
        {
            header.NomFournisseur = parsed.Fournisseur.Nom;
        }

        foreach (var m in match.Lines)
        {
            // Each line receives the header entry type, which the VAT rate logic uses.
            header.LigneEntrees.Add(BuildLine(m, depotId, header.TypeEntree));
        }

        return header;
    }

    private static LigneEntreeSet BuildLine(LigneMatch match, int depotId, TypeEntree typeEntree)
    {
        var draft = match.Source;
        var now = DateTime.Now;

        // Les unités gratuites s'ajoutent à la quantité et deviennent un bonus UG_Qte.
        var qteUg = draft.QteUg > 0 ? draft.QteUg : 0;
        var qte = draft.Qte + qteUg;
        // Free units override any bonus type and value extracted for the line.
        var typeBonus = qteUg > 0 ? TypeBonus.UG_Qte : ToTypeBonus(draft.TypeBonus);
        var valeurBonus = qteUg > 0 ? qteUg : draft.ValeurBonus;

        // Le bonus est soumis aux mêmes bornes que la saisie manuelle (BonusDomaine) :
        // hors domaine, il est ignoré et l'écart est noté dans l'observation de la ligne.
        string? observationBonus = null;
        // The check uses the total quantity including free units, the same figure stored on the
        // line.
        if (LigneEntrees.BonusDomaine.ErreurBonus(typeBonus, valeurBonus, qte) is not null)
        {
            observationBonus = $"[bonus ignoré à l'import : {typeBonus} {valeurBonus:0.##} hors domaine]";
            // The value is cleared but the type is kept, and the note in Observation is the only
            // trace of the dropped amount.
            valeurBonus = 0;
        }

        LigneEntreeSet line = new()
        {
            CodeBarre = string.Empty,
            Qte = qte,
            QteStock = qte,
            Lot = draft.Lot ?? string.Empty,
            Expiration = ParseExpiration(draft.Expiration),
            PrixHt = draft.PrixHt,
            Shp = ShpReconciler.Snap(draft.Shp),
            Ppa = draft.Ppa,
            Tva = TvaImport.Taux(match.Resolved, typeEntree, draft.Tva),
            Remise = draft.Remise,
            ValeurBonus = valeurBonus,
            TypeBonus = typeBonus,
            DepotSetId = depotId,
            CreatedAt = now,
            LastModifiedAt = now,
            Observation = observationBonus ?? string.Empty
        };

        // When no product is resolved, ProduitId stays unset and the extracted name is kept for
        // manual entry.
        if (match.Resolved is { } produit)
        {
            line.ProduitId = produit.Id;
            line.NomCommercial = produit.NomCommercial;
        }
        else
        {
            line.NomCommercial = draft.NomCommercial ?? string.Empty;
        }

        return line;
    }

    // ---------- Parsing des valeurs stockées par l'extraction ----------

    /// <summary>Expiration → fin du mois indiqué, null si illisible.</summary>
    public static DateTime? ParseExpiration(string? s)
        => ParseDate(s) is { } d ? FinDeMois(d) : null;

    /// <summary>Dernier jour du mois de <paramref name="d"/>.</summary>
    public static DateTime FinDeMois(DateTime d)
        => new(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));

    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        // Format jj/MM/aaaa d'abord (sinon « 05/03/2024 » serait lu en mois/jour),
        // puis repli sur le format invariant (ISO).
        if (DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "d/M/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fr))
            return fr;
        // The fallback accepts any invariant-culture form, including month/day order, when
        // dd/MM/yyyy does not match.
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            return dt;

        return null;
    }

    /// <summary>
    /// An unknown numeric bonus type becomes Ristourne and does not throw.
    /// </summary>
    private static TypeBonus ToTypeBonus(int v)
        => Enum.IsDefined(typeof(TypeBonus), v) ? (TypeBonus)v : TypeBonus.Ristourne;

    private static TypeEntree ParseTypeEntree(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return TypeEntree.Facture;
        // Enum.TryParse accepts numeric strings that are not defined members, hence the IsDefined
        // check; anything else becomes Facture.
        return Enum.TryParse<TypeEntree>(s.Trim(), ignoreCase: true, out var v) && Enum.IsDefined(typeof(TypeEntree), v)
            ? v
            : TypeEntree.Facture;
    }
}
