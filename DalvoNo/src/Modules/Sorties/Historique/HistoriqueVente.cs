using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Historique;

/// <summary>Met en forme, en français, l'historique d'une vente.
/// <para>Trois étapes : chaque événement est traduit en une phrase (<see cref="Titre"/>), les événements
/// d'une même action sont réunis en un groupe (la <see cref="FenetreRegroupement"/>),
/// et une fiche antérieure à la mise en place de l'historique donne droit à un récit de secours
/// (<see cref="FicheHistoriqueVente"/>).</para>
/// <para>Aucun accès aux données : c'est une mise en forme pure, ce qui permet d'en vérifier chaque
/// libellé sans ouvrir la grille.</para></summary>
public static class HistoriqueVente
{
    /// <summary>Écart maximal entre deux événements d'un même auteur pour qu'ils restent dans un même groupe.</summary>
    public static readonly TimeSpan FenetreRegroupement = TimeSpan.FromSeconds(90);

    private static System.Globalization.CultureInfo Fr => System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>Noms stables des types d'événements, réutilisés tels quels par le récit de secours.</summary>
    public static class Types
    {
        public const string Creation = "Creation";
        public const string Suppression = "Suppression";
        public const string Reliquat = "Reliquat";
        public const string Instance = "Instance";
        public const string Reglee = "Reglee";
        public const string Facture = "Facture";
        public const string Motifs = "Motifs";
        public const string Motif = "Motif";
        public const string Client = "Client";
        public const string Montant = "Montant";
        public const string Versement = "Versement";
        public const string Rejet = "Rejet";
        public const string RejetCorrige = "RejetCorrige";
        public const string DatePrevue = "DatePrevue";
        public const string Date = "Date";
        public const string Annulation = "Annulation";
        public const string Observation = "Observation";
        public const string LigneAjoutee = "LigneAjoutee";
        public const string LigneRetiree = "LigneRetiree";
        public const string LigneQte = "LigneQte";
        public const string LigneLot = "LigneLot";
        public const string LignePrix = "LignePrix";
        public const string LigneTransferee = "LigneTransferee";
    }

    /// <summary>Ordre d'affichage d'un groupe : la substance d'abord, le détail ensuite.</summary>
    public static int Priorite(string type) => type switch
    {
        Types.Suppression => 0,
        Types.Creation => 1,
        Types.Reglee => 2,
        Types.Instance => 3,
        Types.Facture => 4,
        Types.Rejet => 5,
        Types.RejetCorrige => 6,
        Types.Annulation => 7,
        Types.Reliquat => 8,
        Types.Client => 9,
        Types.LigneTransferee => 10,
        Types.Motif => 11,
        Types.Motifs => 12,
        Types.LigneAjoutee => 13,
        Types.LigneRetiree => 14,
        Types.LigneQte => 15,
        Types.LigneLot => 16,
        Types.LignePrix => 17,
        Types.Versement => 18,
        Types.Montant => 19,
        Types.DatePrevue => 20,
        Types.Date => 21,
        Types.Observation => 22,
        _ => 50,
    };

    /// <summary>Les événements d'une vente, rassemblés en groupes et traduits, complétés par le récit
    /// reconstitué de la fiche, du plus récent au plus ancien.</summary>
    public static List<GroupeHistorique> Composer(
        IEnumerable<SortieEvenementSet> evenements,
        FicheHistoriqueVente? fiche,
        Func<int, string?> nomEmploye)
    {
        // Null input counts as no events. Sorting by Date then Id gives a stable order when two
        // events share a timestamp, and every later "first"/"last" choice depends on it.
        var evts = (evenements ?? Enumerable.Empty<SortieEvenementSet>())
            .OrderBy(e => e.Date).ThenBy(e => e.Id).ToList();

        // Each entry holds a group's events and the date of its most recent one; the window is
        // measured from that date, so a long run of events each less than 90 s apart stays in one
        // group.
        var mesures = new List<(List<SortieEvenementSet> Evts, DateTime Dernier)>();
        foreach (SortieEvenementSet e in evts)
        {
            (List<SortieEvenementSet> Evts, DateTime Dernier) tail =
                mesures.Count > 0 ? mesures[^1] : default;
            // An event joins the last group if it shares a transaction with any event there, or if
            // it comes within the window of the group's latest event and the author check passes.
            // Only the last group is ever extended, so an event never reopens an older group.
            bool suite = tail.Evts is not null
                && (tail.Evts.Any(x => x.Transaction == e.Transaction)
                    || e.Date - tail.Dernier <= FenetreRegroupement && MemeAuteur(tail.Evts, e));
            // Une création ou une suppression ouvre un nouveau groupe, sauf au sein de la même transaction.
            if (suite && (e.Type is Types.Creation or Types.Suppression)
                && !tail.Evts!.Any(x => x.Transaction == e.Transaction)) suite = false;
            if (suite)
            {
                tail.Evts!.Add(e);
                // The tuple is a value copy, so the entry is written back to move the group's last
                // date forward; the list itself is shared and already holds the new event.
                mesures[^1] = (tail.Evts, e.Date);
            }
            else mesures.Add((new List<SortieEvenementSet> { e }, e.Date));
        }

        // Groups whose events all cancel out come back as null and are dropped here.
        var groupes = mesures.Select(g => Construire(g.Evts, fiche, nomEmploye))
                             .Where(g => g is not null).Cast<GroupeHistorique>().ToList();
        // Reconstructed groups are added after the recorded ones and only take their place through
        // the date sort below.
        groupes.AddRange(Reconstituer(evts, fiche, nomEmploye));
        // Newest first. OrderByDescending is stable, so groups with equal dates keep their
        // chronological order.
        return groupes.OrderByDescending(g => g.Date).ToList();
    }

    /// <summary>Deux événements proches restent une même action tant que le même utilisateur les relie.</summary>
    private static bool MemeAuteur(List<SortieEvenementSet> groupe, SortieEvenementSet e)
    {
        // The group's author is its first identified event; later identified events are not
        // compared with each other.
        SortieEvenementSet? principal = groupe.FirstOrDefault(x => x.Identifie);
        // Un événement sans auteur identifié ne coupe pas un groupe.
        if (!e.Identifie) return true;
        // A group with no identified event yet accepts any author.
        if (principal is null) return true;
        return principal.EmployeId == e.EmployeId;
    }

    private static GroupeHistorique? Construire(
        List<SortieEvenementSet> evts, FicheHistoriqueVente? fiche, Func<int, string?> nomEmploye)
    {
        SortieEvenementSet? creation = evts.FirstOrDefault(e => e.Type == Types.Creation);
        SortieEvenementSet? suppression = evts.FirstOrDefault(e => e.Type == Types.Suppression);
        // Working copy: events are replaced or removed here without changing the list the groups
        // were built from, which still gives the group date and author.
        var utiles = evts.ToList();

        if (creation is not null)
        {
            // La création est affichée avec le dernier montant connu du groupe.
            SortieEvenementSet? montantFinal = utiles.LastOrDefault(e => e.Type == Types.Montant);
            if (montantFinal is not null)
            {
                // A copy is changed rather than the event itself, so the stored event keeps its
                // original amount.
                SortieEvenementSet c = Copier(creation);
                c.Apres = montantFinal.Apres;
                utiles[utiles.IndexOf(creation)] = c;
            }
            // Les montants et les lignes arrivées avec la création font partie de celle-ci, pas des ajouts.
            utiles.RemoveAll(e => e.Type is Types.Montant or Types.LigneAjoutee);
        }

        if (suppression is not null)
        {
            // Une suppression efface tout : les retraits de lignes, montants et versements n'en sont pas le détail.
            utiles.RemoveAll(e => e.Type is Types.LigneRetiree or Types.Montant or Types.Versement);
        }

        utiles = Simplifier(utiles);
        // An empty group is possible after the removals, or once Simplifier drops fields that
        // returned to their starting value.
        if (utiles.Count == 0) return null;

        // Le groupe prend le titre du geste le plus substantiel ; le reste devient son détail.
        // À priorité égale, c'est le premier geste enregistré qui l'emporte.
        SortieEvenementSet principal = utiles
            .OrderBy(e => Priorite(e.Type)).ThenBy(e => e.Id).First();

        // The author is taken from all events of the group, including those removed above, so
        // removing an event never loses the author.
        SortieEvenementSet? auteurEvt = evts.FirstOrDefault(e => e.Identifie);
        var groupe = new GroupeHistorique
        {
            Date = evts[0].Date,
            Titre = Titre(principal, fiche),
            Ton = Ton(principal),
            Auteur = Auteur(auteurEvt, nomEmploye),
            AuteurConnu = auteurEvt is not null,
        };

        // La création et la suppression ajoutent leur contenu (montant, motifs) au détail.
        foreach (DetailHistorique d in DetailsDuPrincipal(principal)) groupe.Details.Add(d);

        // Details follow the same priority order as the headline choice, skipping the headline
        // event by reference, not by value.
        foreach (SortieEvenementSet e in utiles.Where(e => !ReferenceEquals(e, principal))
                                               .OrderBy(e => Priorite(e.Type)).ThenBy(e => e.Id))
        {
            string t = Titre(e, fiche);
            // A blank translation is not shown as an empty line.
            if (string.IsNullOrWhiteSpace(t)) continue;
            groupe.Details.Add(new DetailHistorique
            {
                Texte = t,
                Ton = Ton(e) == TonHistorique.Info ? TonHistorique.Neutre : Ton(e),
            });
        }
        return groupe;
    }

    /// <summary>Simplifie les champs répétés au sein d'un groupe.
    /// Plusieurs modifications d'un même champ d'en-tête sont réunies en une seule, allant de la valeur
    /// initiale de la première à la valeur finale de la dernière ; si elles s'annulent, le champ disparaît.</summary>
    private static List<SortieEvenementSet> Simplifier(List<SortieEvenementSet> evts)
    {
        // Les champs en tête de fiche peuvent revenir plusieurs fois dans un groupe : on les simplifie.
        var champsEnTete = new HashSet<string> { Types.Montant, Types.Versement, Types.Motif, Types.Motifs,
            Types.DatePrevue, Types.Date, Types.Observation, Types.Client };
        // Events of the same header field and same Champ share a key; every other event gets its
        // own key from its Id, so it is never merged.
        var sortie = new List<SortieEvenementSet>();
        foreach (IGrouping<string, SortieEvenementSet> grp in evts.GroupBy(e =>
            champsEnTete.Contains(e.Type) ? $"{e.Type}|{e.Champ}" : $"#{e.Id}"))
        {
            List<SortieEvenementSet> aFusionner = grp.ToList();
            // Single events, and all non-header events, pass through unchanged.
            if (aFusionner.Count == 1 || !champsEnTete.Contains(aFusionner[0].Type)) { sortie.AddRange(aFusionner); continue; }
            // Avant du premier, dernier après du dernier : le cas « allers-retours avant/après » est plus compréhensible ainsi.
            SortieEvenementSet f = Copier(aFusionner[^1]);
            f.Avant = aFusionner[0].Avant;
            // Example: a Montant going 100 → 120 and then 120 → 100 becomes 100 → 100 and is
            // dropped. The comparison is ordinal on the raw strings, so "100" and "100.00" count
            // as different.
            if (!string.Equals(f.Avant, f.Apres, StringComparison.Ordinal)) sortie.Add(f);
        }
        // Merging changes the order; sorting by Id restores the recorded order for the Id
        // tie-breaks that follow.
        return sortie.OrderBy(e => e.Id).ToList();
    }

    /// <summary>
    /// Field-by-field copy. Any field added to SortieEvenementSet must also be listed here, or it
    /// is lost on merged and amount-adjusted events.
    /// </summary>
    private static SortieEvenementSet Copier(SortieEvenementSet e) => new()
    {
        Id = e.Id, SortieId = e.SortieId, Date = e.Date, Type = e.Type, Champ = e.Champ,
        Avant = e.Avant, Apres = e.Apres, Detail = e.Detail, Produit = e.Produit, Lot = e.Lot,
        LigneSortieId = e.LigneSortieId, AutreSortieId = e.AutreSortieId, EmployeId = e.EmployeId,
        Identifie = e.Identifie, Nature = e.Nature, Transaction = e.Transaction,
    };

    /// <summary>Le nom de l'auteur pour l'affichage : l'employé, ou, sans employé, le titulaire.</summary>
    private static string Auteur(SortieEvenementSet? e, Func<int, string?> nomEmploye)
    {
        // Used when no event of the group has an identified author.
        if (e is null) return "Auteur non enregistré";
        if (e.EmployeId is { } id)
            return nomEmploye?.Invoke(id) ?? $"Employé n° {id}";
        else
            return "Titulaire";
    }

    /// <summary>Le contenu du geste principal quand c'est une création ou une suppression.</summary>
    private static IEnumerable<DetailHistorique> DetailsDuPrincipal(SortieEvenementSet e)
    {
        if (e.Type == Types.Creation)
        {
            string m = Nombre(e.Apres);
            // The emptiness test uses the raw value; an unparsable amount is still shown, as the
            // raw text.
            if (!string.IsNullOrEmpty(e.Apres)) yield return new DetailHistorique { Texte = "Montant : " + m + " DA" };
            if (!string.IsNullOrWhiteSpace(e.Detail))
                yield return new DetailHistorique
                {
                    Texte = "Motifs : " + string.Join(", ", e.Detail.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(LibelleMotif)),
                    Ton = TonHistorique.Attention,
                };
        }
        else if (e.Type == Types.Suppression && !string.IsNullOrEmpty(e.Avant))
            yield return new DetailHistorique { Texte = "Montant au moment de la suppression : " + Nombre(e.Avant) + " DA" };
    }

    /// <summary>Vert / orange / rouge, selon ce qu'il faut faire ensuite.</summary>
    public static TonHistorique Ton(SortieEvenementSet e) => e.Type switch
    {
        Types.Creation => TonHistorique.Info,
        Types.Reglee => TonHistorique.Succes,
        Types.RejetCorrige => TonHistorique.Succes,
        Types.Facture => string.IsNullOrEmpty(e.Apres) ? TonHistorique.Attention : TonHistorique.Succes,
        Types.Instance or Types.Reliquat or Types.LigneTransferee => TonHistorique.Attention,
        Types.Motif => e.Apres == "true" ? TonHistorique.Attention : TonHistorique.Neutre,
        Types.Rejet => e.Champ == "Leve" ? TonHistorique.Succes : TonHistorique.Danger,
        Types.Suppression or Types.Annulation => TonHistorique.Danger,
        _ => TonHistorique.Neutre,
    };

    /// <summary>Une fiche antérieure à la mise en place de l'historique : on décrit ce qu'elle montre de l'état
    /// final, sans prétendre y lire les allers-retours (chaque groupe est étiqueté comme reconstitué).</summary>
    private static IEnumerable<GroupeHistorique> Reconstituer(
        List<SortieEvenementSet> evts, FicheHistoriqueVente? fiche, Func<int, string?> nomEmploye)
    {
        if (fiche is null) yield break;
        // A date within the first year after DateTime.MinValue is treated as unset, so that a
        // default date does not produce an entry dated year 1.
        var aCreation = fiche.CreatedAt > DateTime.MinValue.AddYears(1);
        DateTime? origine = aCreation ? fiche.CreatedAt
            : fiche.DateVente > DateTime.MinValue.AddYears(1) ? fiche.DateVente : null;

        // A creation is rebuilt only when no creation event was recorded, and only if some origin
        // date is known.
        if (!evts.Any(e => e.Type == Types.Creation) && origine is { } date)
        {
            yield return new GroupeHistorique
            {
                Date = date,
                Titre = Titre(new SortieEvenementSet
                {
                    Type = Types.Creation, Nature = fiche.Nature,
                    Champ = fiche.IsInstance ? Types.Instance : null,
                    AutreSortieId = fiche.ReliquatDeSortieId,
                }, fiche),
                Ton = TonHistorique.Info,
                Auteur = aCreation
                    ? (fiche.CreatedBy is { } createur ? nomEmploye?.Invoke(createur) ?? $"Employé n° {createur}" : "Titulaire")
                    : "",
                AuteurConnu = aCreation,
                Reconstitue = true,
            };
        }

        // Any recorded settlement, recorded invoice, or creation carrying an invoice number means
        // the signature is already in the history, so it is not rebuilt twice.
        bool aCachetFacture = evts.Any(e => e.Type == Types.Reglee
                                         || e.Type == Types.Facture && !string.IsNullOrEmpty(e.Apres)
                                         || e.Type == Types.Creation && !string.IsNullOrEmpty(e.Avant));
        // An open instance has no signed invoice to report, even if a number and a date are
        // stored.
        if (!aCachetFacture
            && fiche.DateSignature is { } signee
            && !string.IsNullOrEmpty(fiche.NumeroFacture)
            && !(fiche.IsInstance && !fiche.IsInstanceReglee))
        {
            yield return new GroupeHistorique
            {
                Date = signee,
                Titre = fiche.IsInstance ? $"Instance réglée — facture n° {fiche.NumeroFacture}" : $"Facture CHIFA n° {fiche.NumeroFacture} signée",
                Ton = TonHistorique.Succes,
                Auteur = "", AuteurConnu = false, Reconstitue = true,
            };
        }

        // With no events, MaxValue lets any modification date pass the "before the first event"
        // test.
        DateTime premier = evts.Count > 0 ? evts.Min(e => e.Date) : DateTime.MaxValue;
        // An anonymous modification is shown only if it comes more than 5 s after creation, before
        // any recorded event, and at least 5 minutes from the signature, so the save at creation
        // or at signing is not counted as a separate edit. origine is not null whenever aCreation
        // is true.
        if (aCreation && fiche.LastModifiedAt is { } modif
            && modif > origine!.Value.AddSeconds(5) && modif < premier
            && (fiche.DateSignature is not { } ds || Math.Abs((modif - ds).TotalMinutes) >= 5))
        {
            yield return new GroupeHistorique
            {
                Date = modif,
                Titre = "Modifiée (détail non enregistré)",
                Ton = TonHistorique.Neutre,
                Auteur = fiche.LastModifiedBy is { } modifieur ? nomEmploye?.Invoke(modifieur) ?? $"Employé n° {modifieur}" : "Titulaire",
                AuteurConnu = true, Reconstitue = true,
            };
        }
    }

    // ---- Traduction d'un geste ----

    /// <summary>Traduit un geste en une phrase compréhensible à quelqu'un qui n'a pas le détail de l'acte.
    /// <para>Montants, quantités et dates sont mis en forme selon la culture du poste qui consulte.</para></summary>
    public static string Titre(SortieEvenementSet e, FicheHistoriqueVente? fiche = null)
    {
        // The event's own nature comes first; the record's nature is used only when the event has
        // none.
        string nature = e.Nature ?? fiche?.Nature ?? "";
        bool chifa = nature == nameof(SortieVenteChifaSet);

        switch (e.Type)
        {
            case Types.Creation:
                // An instance creation is checked before the CHIFA case, so a CHIFA instance reads
                // as an instance.
                if (e.Champ == Types.Instance) return e.AutreSortieId is { } reliquat ? $"Instance créée (reliquat de l'instance n° {reliquat})" : "Instance créée";
                // For a creation, Avant holds the invoice number, not a previous value.
                if (chifa) return string.IsNullOrEmpty(e.Avant) ? "Vente CHIFA enregistrée" : $"Vente CHIFA enregistrée — facture n° {e.Avant}";
                return (nature) switch
                {
                    "Preparation" => "Préparation créée",
                    nameof(SortieVenteLibreSet) => "Vente enregistrée",
                    nameof(SortieEchangeEnvoyeSet) => "Échange envoyé créé",
                    nameof(SortieProduitsPerimesSet) => "Sortie de périmés créée",
                    nameof(SortieProduitsAbimesSet) => "Sortie de produits abîmés créée",
                    nameof(SortieInventaireSet) => "Sortie d'inventaire créée",
                    _ => "Créée",
                };

            case Types.Suppression:
                // For a deletion, Champ holds the invoice number.
                return !string.IsNullOrEmpty(e.Champ) ? $"Supprimée (facture n° {e.Champ})" : "Supprimée";

            case Types.Reliquat:
                return $"Reliquat créé : instance n° {e.AutreSortieId}" + Montant(" — ", e.Apres);
            case Types.Instance:
                return string.IsNullOrEmpty(e.Avant) ? "Mise en instance" : $"Remise en instance — facture n° {e.Avant} effacée";
            case Types.Reglee:
                return string.IsNullOrEmpty(e.Apres) ? "Instance réglée" : $"Instance réglée — facture n° {e.Apres}";
            case Types.Facture:
                return string.IsNullOrEmpty(e.Avant) ? $"Facture CHIFA n° {e.Apres} enregistrée"
                     : string.IsNullOrEmpty(e.Apres) ? $"Facture n° {e.Avant} effacée"
                     : $"Facture n° {e.Avant} → n° {e.Apres}";

            case Types.Motifs:
                return "Motif d'instance : " + NouveauMotif(e.Avant, e.Apres);
            case Types.Motif:
                return (e.Apres == "true" ? "Motif ajouté : " : "Motif retiré : ") + LibelleMotif(e.Champ);
            case Types.Client:
                return "Bénéficiaire : " + (e.Avant ?? "comptoir") + " → " + (e.Apres ?? "comptoir");
            case Types.Montant:
                return $"Montant : {Nombre(e.Avant)} → {Nombre(e.Apres)} DA";
            case Types.Versement:
                return (e.Champ == "TPE" ? "Paiement par carte : " : "Versement : ") + Nombre(e.Avant) + " → " + Nombre(e.Apres) + " DA";

            case Types.Rejet:
                if (e.Champ == "Leve") return "Rejet levé";
                return string.IsNullOrWhiteSpace(e.Apres) ? "Rejetée par la caisse" : "Rejetée par la caisse : " + Court(e.Apres, 160);
            case Types.RejetCorrige:
                return "Rejet corrigé";
            case Types.DatePrevue:
                return "Signature prévue : " + (DateCourte(e.Avant) ?? "—") + " → " + (DateCourte(e.Apres) ?? "—");
            case Types.Date:
                return "Date de la vente : " + (DateLongue(e.Avant) ?? "—") + " → " + (DateLongue(e.Apres) ?? "—");
            case Types.Annulation:
                return string.IsNullOrWhiteSpace(e.Apres) ? "Annulée à l'ordonnancier" : "Annulée à l'ordonnancier : " + Court(e.Apres, 120);
            case Types.Observation:
                return string.IsNullOrWhiteSpace(e.Apres) ? "Observation effacée" : "Observation : « " + Court(e.Apres, 120) + " »";

            case Types.LigneAjoutee:
                return $"+ {Qte(e.Apres)} × {Produit(e)}{Lot(e)}";
            case Types.LigneRetiree:
                return $"− {Qte(e.Avant)} × {Produit(e)}{Lot(e)}";
            case Types.LigneQte:
                return $"{Produit(e)} : quantité {Qte(e.Avant)} → {Qte(e.Apres)}";
            case Types.LigneLot:
                return $"{Produit(e)} : lot {e.Avant ?? "—"} → {e.Apres ?? "—"}";
            case Types.LignePrix:
                return $"{Produit(e)} : prix {Nombre(e.Avant)} → {Nombre(e.Apres)} DA";
            case Types.LigneTransferee:
                return e.Champ == "Vers"
                    ? $"{Qte(e.Avant)} × {Produit(e)} transféré vers la vente n° {e.AutreSortieId}"
                    : $"{Qte(e.Apres)} × {Produit(e)} reçu de la vente n° {e.AutreSortieId}";
        }
        // An unknown type is shown under its raw name instead of being hidden.
        return e.Type;
    }

    public static string? LibelleMotif(string? code) => code switch
    {
        "Depannage" => "dépannage", "CachetHopital" => "manque le cachet de l'hôpital",
        "CachetMedecin" => "manque le cachet du médecin", "Rature" => "rature",
        "ControleMedical" => "contrôle médical", _ => code,
    };

    /// <summary>Un motif est un texte qui s'allonge au fil des saisies, sur plusieurs lignes :
    /// si la nouvelle valeur reprend l'ancienne en tête, seule la dernière ligne ajoutée est lue.</summary>
    public static string NouveauMotif(string? avant, string? apres)
    {
        if (string.IsNullOrWhiteSpace(apres)) return "effacé";
        // Example: avant "A", apres "A\nB\nC" gives the tail "\nB\nC", and only "C" is kept.
        string ajout = !string.IsNullOrEmpty(avant) && apres.StartsWith(avant, StringComparison.Ordinal)
            ? apres[avant.Length..] : apres;
        // Lines starting with "at " are skipped, so a trace pasted into the reason is not taken as
        // the new text.
        var lignes = ajout.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("at ", StringComparison.Ordinal)).ToList();
        string dit = lignes.Count > 0 ? lignes[^1] : ajout.Trim();
        return Court(dit, 160);
    }

    // ---- Détail et formats ----
    private static string Produit(SortieEvenementSet e) => string.IsNullOrWhiteSpace(e.Produit) ? "produit" : e.Produit.Trim();
    /// <summary>
    /// The leading space is part of the result so that the caller can append it directly after the
    /// product name.
    /// </summary>
    private static string Lot(SortieEvenementSet e) => string.IsNullOrWhiteSpace(e.Lot) ? "" : " (lot " + e.Lot.Trim() + ")";

    private static decimal Dec(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : 0;

    /// <summary>
    /// Stored values are read with the invariant culture and shown with the station's culture; a
    /// value that cannot be parsed is shown as stored.
    /// </summary>
    public static string Nombre(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v.ToString("N2", Fr) : s ?? "—";
    /// <summary>
    /// Example: "2" gives "2", and "2.50" gives "2,5" under a French culture.
    /// </summary>
    public static string Qte(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out decimal v)
        ? (v == decimal.Truncate(v) ? v.ToString("0", Fr) : v.ToString("0.###", Fr)) : s ?? "?";
    private static string Montant(string prefixe, string? s) => string.IsNullOrEmpty(s) ? "" : prefixe + Nombre(s) + " DA";

    /// <summary>
    /// Unparsable or missing dates give null, which the callers show as "—".
    /// </summary>
    private static string? DateCourte(string? s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out DateTime v) ? v.ToString("dd/MM/yyyy", Fr) : null;
    private static string? DateLongue(string? s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out DateTime v) ? v.ToString("dd/MM/yyyy HH:mm", Fr) : null;
    private static string Court(string? s, int max)
    {
        string t = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The cut leaves room for the ellipsis, so the result never goes over max characters; max
        // must be at least 1.
        return t.Length > max ? t[..(max - 1)] + "…" : t;
    }
}
