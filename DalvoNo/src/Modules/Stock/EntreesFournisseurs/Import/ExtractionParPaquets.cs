namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

using DalvoNo.Modules.Core.AI;

/// <summary>
/// Planning et consolidation de la lecture des factures longues, un paquet de pages par
/// appel Vision.
///
/// Chaque page imprime ses lignes et occupe beaucoup de jetons de sortie : découper une facture
/// longue en paquets lus en parallèle garde chaque réponse courte, tandis qu'une facture de
/// cinq pages au plus reste lue en une seule fois.
///
/// Règle de succès (<see cref="Fusionner"/>) : il suffit qu'un paquet échoue pour que la
/// facture soit refusée, une lecture mi-partielle n'étant pas une lecture dont on puisse saisir
/// le résultat. Le message situe le paquet fautif.
/// </summary>
public static class ExtractionParPaquets
{
    /// <summary>
    /// Pages par appel, au plus.
    /// </summary>
    public const int PagesParPaquet = 5;

    /// <summary>Paquets pour <paramref name="nbPages"/>, dans l'ordre des pages, répartis à l'égal.</summary>
    /// <remarks>
    /// Aucune page vidée : cinq en produisent exactement une, six en produisent deux de trois.
    /// </remarks>
    public static IReadOnlyList<Paquet> Planifier(int nbPages)
    {
        if (nbPages <= 0) return [];
        // Ceiling division without floating point: 11 pages give (11 + 4) / 5 = 3 batches, 5 pages
        // give 1, 6 give 2.
        int nbPaquets = (nbPages + PagesParPaquet - 1) / PagesParPaquet;
        int egal = nbPages / nbPaquets; // jamais 0 : nbPaquets ne dépasse pas nbPages
        // Spread the remainder so batch sizes differ by at most one: 11 pages over 3 batches give
        // egal 3, remainder 2, so 4, 4, 3.
        int reste = nbPages % nbPaquets;
        List<Paquet> paquets = new(nbPaquets);
        int debut = 0;
        for (int i = 0; i < nbPaquets; i++)
        {
            // Le reste va aux premiers paquets : sept pages donnent un paquet de quatre puis
            // un de trois.
            int nombre = egal + (i < reste ? 1 : 0);
            paquets.Add(new Paquet(debut, nombre));
            // Batches are contiguous and cover every page exactly once, so the last one ends at
            // nbPages − 1.
            debut += nombre;
        }

        return paquets;
    }

    /// <summary>
    /// Prompt d'un paquet : le prompt de base, puis l'étendue des pages sur lesquelles statuer.
    /// Une facture tenue en une seule lecture n'y gagne rien et garde le prompt de base tel quel.
    /// </summary>
    public static string Prompt(string promptDeBase, Paquet paquet, int nbPages)
    {
        // Same threshold as Planifier producing a single batch, so a short invoice gets the base
        // prompt unchanged.
        if (nbPages <= PagesParPaquet) return promptDeBase;

        // Pages are shown 1-based while Debut and Fin are 0-based: a batch (5, 3) is announced as
        // pages 6 to 8.
        return promptDeBase + "\n\n" + $"""
                                        PAQUET DE PAGES : cette facture compte {nbPages} pages, trop pour une seule lecture. Tu
                                        reçois les pages {paquet.Debut + 1} à {paquet.Fin + 1} ; les autres sont lues à part et
                                        recollées ensuite, dans l'ordre.
                                        - Extrais TOUTES les lignes de CES pages, dans l'ordre imprimé. La 1re ligne du tableau de
                                          la page {paquet.Debut + 1} est l'élément 0 de LigneEntrees.
                                        - Une page sans en-tête (fournisseur, numéro, date) ou sans pied (totaux) est NORMALE ici :
                                          laisse ces champs vides ou à 0. Ce n'est ni un motif de refus (IsInvoice reste true), ni
                                          une photo tronquée (QualityOk reste true).
                                        - Si le pied figure dans ces pages, ses totaux portent sur TOUTE la facture : recopie-les
                                          tels qu'imprimés. Le contrôle Σ (Qte × Shp) = « Total SHP » ne s'applique PAS ici : tu
                                          n'as pas toutes les lignes. Lis chaque Shp sur sa ligne, sans chercher à tomber juste.
                                        """;
    }

    /// <summary>
    /// Lit la facture un paquet par appel, tous les appels en parallèle, puis consolide ; une
    /// facture tenue en un seul paquet passe par un appel unique avec le prompt de base.
    /// </summary>
    public static async Task<AiAnalysisResult<InvoiceParseResult>> ExtraireAsync<TPage>(
        IReadOnlyList<TPage> pages, string promptDeBase,
        Func<string, IReadOnlyList<TPage>, Task<AiAnalysisResult<InvoiceParseResult>>> appel)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(appel);

        IReadOnlyList<Paquet> paquets = Planifier(pages.Count);
        // Zero pages also land here, since Planifier returns an empty list; the call then receives
        // the empty page list.
        if (paquets.Count <= 1)
        {
            return await appel(promptDeBase, pages);
        }

        // Task.WhenAll returns results in the order of its tasks, not of completion, which keeps
        // resultats aligned index by index with paquets as Fusionner requires.
        AiAnalysisResult<InvoiceParseResult>[] resultats = await Task.WhenAll(paquets.Select(p =>
            appel(Prompt(promptDeBase, p, pages.Count), pages.Skip(p.Debut).Take(p.Nombre).ToList())));

        return Fusionner(paquets, resultats);
    }

    /// <summary>
    /// Consolide des lectures de paquets, positionnellement alignées sur <paramref name="resultats"/> :
    /// le premier paquet fait foi pour l'en-tête et le pied, chaque lecture suivante n'apporte que
    /// ses lignes. Un paquet en échec refuse la facture en nommant les pages du fautif.
    /// </summary>
    public static AiAnalysisResult<InvoiceParseResult> Fusionner(
        IReadOnlyList<Paquet> paquets, IReadOnlyList<AiAnalysisResult<InvoiceParseResult>> resultats)
    {
        // Fusionner pairs by index; a length mismatch would attribute a failure to the wrong
        // pages.
        if (paquets.Count != resultats.Count)
            throw new ArgumentException("Un résultat par paquet est attendu.", nameof(resultats));

        // Built before the failure check so the error result can still carry every batch's raw
        // response for diagnosis.
        string rawCombine = string.Join("\n", resultats.Select(r => r.RawJson ?? string.Empty));

        for (int i = 0; i < resultats.Count; i++)
        {
            // The first failing batch in page order is the one reported, even if several failed.
            if (resultats[i].IsSuccess) continue;

            Paquet p = paquets[i];
            string pages = p.Nombre == 1 ? $"page {p.Debut + 1}" : $"pages {p.Debut + 1} à {p.Fin + 1}";
            // A failure without a parse error is reported as an empty response.
            string cause = resultats[i].ParseError ?? "réponse vide";

            // Une facture n'est jamais ouverte à moitié : la lecture partielle des autres paquets
            // ne sert à rien, et en garder un champ ferait prendre le résultat pour exploitable.
            return new AiAnalysisResult<InvoiceParseResult>(
                null, string.IsNullOrEmpty(resultats[i].RawJson) ? string.Empty : rawCombine,
                "Lecture des " + pages + " : " + cause);
        }

        // Reached only when every batch succeeded; the first batch is the merge target, so its
        // header and footer are the ones kept.
        InvoiceParseResult fusion = resultats[0].Parsed!;
        for (int i = 1; i < resultats.Count; i++)
        {
            // Merged in page order, so the lines keep the printed order across batches.
            fusion.FusionnerAvec(resultats[i].Parsed!);
        }

        return new AiAnalysisResult<InvoiceParseResult>(fusion, rawCombine, null);
    }

    /// <summary>Pages consécutives de la facture lues en un appel, dans l'ordre imprimé.</summary>
    public readonly record struct Paquet(int Debut, int Nombre)
    {
        /// <summary>Dernière page du paquet, indice à base 0.</summary>
        public int Fin => Debut + Nombre - 1;
    }
}
