using System.Globalization;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Fiche;

namespace DalvoNo.Modules.Sorties.Instances;

/// <summary>
/// Ce qu'il faut savoir pour dire où en est une instance : tout doit pouvoir se calculer sans base.
/// </summary>
public sealed class FaitsInstance
{
    public bool ManqueCachetMedecin { get; init; }

    public bool ManqueCachetHopital { get; init; }

    public bool Rature { get; init; }

    public bool ControleMedical { get; init; }

    /// <summary>Ordonnance de dépannage.</summary>
    public bool Depannage { get; init; }

    public DateTime? DatePrevueSignature { get; init; }

    public DateTime DateSaisie { get; init; }

    /// <summary>
    /// This count may differ from the length of ProduitsAFournirNoms; AFournir names a product only
    /// when both are 1.
    /// </summary>
    public int ProduitsAFournir { get; init; }

    /// <summary>Parmi les produits à fournir, combien sont déjà commandés.</summary>
    public int ProduitsCommandes { get; init; }

    /// <summary>
    /// Montant, en dinars, avancé pour la CNAS et en attente de signature.
    /// </summary>
    public decimal AvanceCnas { get; init; }

    /// <summary>
    /// Noms des produits à fournir, pour les nommer dans la pastille et son explication.
    /// </summary>
    public IReadOnlyList<string> ProduitsAFournirNoms { get; init; } = [];
}

/// <summary>
/// Transcription en français de l'état d'une instance d'ordonnance. Aucune donnée inventée : un
/// manque y est NOMMÉ, une date prévue y est APPELÉE par son nom.
/// </summary>
/// <remarks>
/// Lecture par un novice : aucun jargon (DCI, R/, ligne, prise, posologie, formulaire) n'apparaît
/// dans ce qui sort d'ici.
/// </remarks>
public static class EtatInstance
{
    /// <summary>Nombre de jours d'attente à partir duquel une instance est signalée comme ancienne.</summary>
    public const int JoursRetard = 30;

    /// <summary>
    /// Bloquants, dans l'ordre où ils jouent. Vide = signable à la date prévue.
    /// </summary>
    public static IReadOnlyList<string> Bloquants(FaitsInstance f)
    {
        // The order of the phrases here matches the order in the long explanation of Etat.
        var bloquants = new List<string>();
        if (f.ManqueCachetMedecin)
        {
            bloquants.Add("cachet du médecin manquant");
        }
        if (f.ManqueCachetHopital)
        {
            bloquants.Add("cachet de l'hôpital manquant");
        }
        if (f.Rature)
        {
            bloquants.Add("rature sur l'ordonnance");
        }
        if (f.ControleMedical)
        {
            bloquants.Add("contrôle médical en attente");
        }
        return bloquants;
    }

    /// <summary>
    /// Les bloquants en motifs courts, pour nommer ce qui bloque dans la pastille d'état.
    /// </summary>
    private static string MotifsCourts(FaitsInstance f)
    {
        // Requires at least one blocker. With none, texte is empty and texte[0] throws. Etat calls
        // this only in the blocked case.
        var phrases = new List<string>();
        var cachets = new List<string>();
        if (f.ManqueCachetMedecin)
        {
            cachets.Add("cachet médecin");
        }
        if (f.ManqueCachetHopital)
        {
            cachets.Add("cachet hôpital");
        }
        // Both missing stamps are grouped under a single "Manque :" phrase.
        if (cachets.Count > 0)
        {
            phrases.Add("Manque : " + string.Join(", ", cachets));
        }
        if (f.Rature)
        {
            phrases.Add("rature à refaire");
        }
        if (f.ControleMedical)
        {
            phrases.Add("contrôle médical en attente");
        }

        var texte = string.Join(" · ", phrases);
        // Capitalized with the French culture so accented first letters are handled.
        return char.ToUpper(texte[0], Fr) + texte[1..];
    }

    /// <summary>
    /// Où en est l'instance. <c>0</c> — signable, la date prévue est arrivée ; <c>1</c> — signature
    /// impossible ; <c>2</c> — complète mais jamais datée ; <c>3</c> — complète, la date prévue est à venir.
    /// </summary>
    public static int Urgence(FaitsInstance f, DateTime aujourdhui)
    {
        // A blocker takes precedence over any planned date, even an overdue one.
        if (Bloquants(f).Count > 0)
        {
            return 1;
        }
        if (f.DatePrevueSignature is not { } d)
        {
            return 2;
        }
        // Only dates are compared; a signature due today gives 0.
        return d.Date <= aujourdhui.Date ? 0 : 3;
    }

    /// <summary>État de l'instance — le signal central de la carte. Un manque est refusé par
    /// la CNAS : le nommer directement permet un appel utile.</summary>
    public static PastilleFiche Etat(FaitsInstance f, DateTime aujourdhui)
    {
        // Each case below matches one value documented on Urgence; any other value shows as
        // complete.
        switch (Urgence(f, aujourdhui))
        {
            case 1:
                return new()
                {
                    Texte = "⛔ " + MotifsCourts(f),
                    Ton = TonFiche.Danger,
                    Explication = "Signature impossible : " + string.Join(", ", Bloquants(f)) + ". La CNAS la refuserait.",
                };
            case 2:
                return new()
                {
                    Texte = "◷ Date de signature à fixer",
                    Ton = TonFiche.Attention,
                    Explication = "Le dossier est complet, mais aucune date de signature n'a été prévue.",
                };
            case 0:
                // Urgence returns 0 only when a date is present, so the null-forgiving access
                // holds.
                var date = f.DatePrevueSignature!.Value.Date;
                // Example: a signature planned 3 days ago gives "(3 j de retard)"; one planned for
                // today gives "aujourd'hui".
                var retard = (aujourdhui.Date - date).Days;
                return new()
                {
                    Texte = retard <= 0
                        ? "✓ Prête à signer aujourd'hui"
                        : $"✓ Prête à signer · prévue le {date.ToString("dd/MM", Fr)} ({retard} j de retard)",
                    Ton = TonFiche.Succes,
                    Explication = "Rien ne bloque et la date prévue est arrivée : à faire signer dès le prochain passage.",
                };
            default:
                return new()
                {
                    Texte = "✓ Complète",
                    Ton = TonFiche.Info,
                    Explication = "Rien ne bloque ; elle se signera à la date prévue.",
                };
        }
    }

    /// <summary>
    /// Date de signature prévue. Absente quand l'état le dit déjà — la date est arrivée et la
    /// pastille d'état la nomme. Une date dépassée prend le ton d'attention.
    /// </summary>
    public static PastilleFiche? Signature(FaitsInstance f, DateTime aujourdhui)
    {
        // No badge without a date, or when the state badge already says the date has arrived.
        if (f.DatePrevueSignature is not { } d || Urgence(f, aujourdhui) == 0)
        {
            return null;
        }
        // Positive means days remaining and negative means overdue. Overdue is reachable here only
        // for a blocked instance, because an unblocked one would be case 0.
        var retard = (d.Date - aujourdhui.Date).Days;
        var date = d.ToString("dd/MM/yyyy", Fr);
        if (retard < 0)
        {
            return new PastilleFiche { Texte = $"✍ Signature prévue le {date} · {-retard} j de retard", Ton = TonFiche.Attention, Explication = "La date prévue de signature est passée." };
        }
        if (retard == 0)
        {
            return new PastilleFiche { Texte = "✍ Signature prévue aujourd'hui", Ton = TonFiche.Neutre };
        }
        return new PastilleFiche { Texte = $"✍ Signature prévue le {date} · dans {retard} j", Ton = TonFiche.Neutre };
    }

    /// <summary>
    /// Jours écoulés depuis la saisie. Au-delà de <see cref="JoursRetard"/> jours, l'instance est
    /// signalée comme ancienne.
    /// </summary>
    public static int JoursEnAttente(FaitsInstance f, DateTime aujourdhui)
        => Math.Max(0, (aujourdhui.Date - f.DateSaisie.Date).Days);

    public static PastilleFiche Anciennete(FaitsInstance f, DateTime aujourdhui)
    {
        var jours = JoursEnAttente(f, aujourdhui);
        return new PastilleFiche
        {
            Texte = jours switch
            {
                0 => "⏱ Saisie aujourd'hui",
                1 => "⏱ En attente depuis 1 j",
                _ => $"⏱ En attente depuis {jours} j",
            },
            Ton = jours >= JoursRetard ? TonFiche.Attention : TonFiche.Neutre,
            Explication = "Saisie le " + f.DateSaisie.ToString("dd/MM/yyyy", Fr) + ".",
        };
    }

    /// <summary>Ce qui reste à remettre au patient, commandé ou non.</summary>
    public static PastilleFiche? AFournir(FaitsInstance f)
    {
        if (f.ProduitsAFournir <= 0)
        {
            return null;
        }
        // The product is named only when there is exactly one product and exactly one non-blank
        // name; otherwise the count is shown.
        var nom = f.ProduitsAFournir == 1 && f.ProduitsAFournirNoms.Count == 1 && !string.IsNullOrWhiteSpace(f.ProduitsAFournirNoms[0])
            ? NomCourt(f.ProduitsAFournirNoms[0])
            : null;
        var texte = nom is null ? $"📦 {f.ProduitsAFournir} produits à fournir" : "📦 À fournir : " + nom;
        // More products ordered than needed still counts as fully ordered.
        var commande = f.ProduitsCommandes >= f.ProduitsAFournir;
        texte += commande
            ? " (commandé)"
            : f.ProduitsCommandes <= 0
                ? " (à commander)"
                : $" ({f.ProduitsCommandes} commandé{(f.ProduitsCommandes > 1 ? "s" : "")})";
        return new PastilleFiche
        {
            Texte = texte,
            // Ambre tant que tout n'est pas commandé.
            Ton = commande ? TonFiche.Succes : TonFiche.Attention,
            Explication = "Prescrit, pas encore remis au patient : "
                + (f.ProduitsAFournirNoms.Count > 0 ? string.Join(", ", f.ProduitsAFournirNoms) : $"{f.ProduitsAFournir} produit(s)") + ".",
        };
    }

    /// <summary>
    /// État, signature prévue, ancienneté (omise quand la signature est en retard) et produits à
    /// fournir.
    /// </summary>
    public static IReadOnlyList<PastilleFiche> Pastilles(FaitsInstance f, DateTime aujourdhui)
    {
        // Computed first because its tone decides whether the age badge is shown.
        var signature = Signature(f, aujourdhui);
        var pastilles = new List<PastilleFiche> { Etat(f, aujourdhui) };
        if (signature is not null)
        {
            pastilles.Add(signature);
        }
        // The age badge is dropped only when an overdue-signature badge is present, so two
        // warnings do not repeat each other.
        if (signature?.Ton != TonFiche.Attention)
        {
            pastilles.Add(Anciennete(f, aujourdhui));
        }
        var aFournir = AFournir(f);
        if (aFournir is not null)
        {
            pastilles.Add(aFournir);
        }
        return pastilles;
    }

    /// <summary>Ce que le guichet dit au patient, dans ses propres termes. Rien n'est inventé : un
    /// manque sans cachet y est appelé par son nom, la date prévue revient telle quelle.</summary>
    public static string Consigne(FaitsInstance f, DateTime aujourdhui)
    {
        // At least one phrase is always added, by the blockers or by the fallback below, so
        // texte[0] is safe.
        var phrases = new List<string>();
        var cachets = new List<string>();
        if (f.ManqueCachetMedecin)
        {
            cachets.Add("du médecin");
        }
        if (f.ManqueCachetHopital)
        {
            cachets.Add("de l'hôpital");
        }
        if (cachets.Count > 0)
        {
            phrases.Add("revenir avec l'ordonnance tamponnée " + string.Join(" et ", cachets));
        }
        if (f.Rature)
        {
            phrases.Add("faire refaire l'ordonnance sans rature");
        }
        if (f.ControleMedical)
        {
            phrases.Add("nous attendons l'avis du contrôle médical, nous vous appellerons");
        }
        if (phrases.Count == 0)
        {
            // There are no blockers here, so the result is 0, 2 or 3, and 3 implies a date is
            // present for the default arm.
            phrases.Add(Urgence(f, aujourdhui) switch
            {
                0 => "présenter sa carte Chifa pour signer la facture",
                2 => "convenir d'une date pour venir signer",
                _ => "revenir signer le " + f.DatePrevueSignature!.Value.ToString("dd/MM/yyyy", Fr),
            });
        }
        if (f.ProduitsAFournir > 0)
        {
            phrases.Add(f.ProduitsCommandes >= f.ProduitsAFournir
                ? "le produit manquant est commandé, nous l'appellerons à l'arrivée"
                : "le produit manquant reste à commander");
        }
        var texte = string.Join(" ; ", phrases);
        return char.ToUpper(texte[0], Fr) + texte[1..] + ".";
    }

    /// <summary>
    /// Phrase de l'en-tête de la liste : le compte et ce qu'il faut en retenir.
    /// </summary>
    public static string Synthese(IEnumerable<FaitsInstance> instances, DateTime aujourdhui)
    {
        var liste = instances.ToList();
        if (liste.Count == 0)
        {
            return "Aucune instance en attente.";
        }

        // These counts overlap: one instance can be blocked, overdue and old at the same time, so
        // the parts do not add up to the total.
        int pretes = liste.Count(f => Urgence(f, aujourdhui) == 0),
            signaturesPassees = liste.Count(f => f.DatePrevueSignature is { } d && d.Date < aujourdhui.Date),
            bloquees = liste.Count(f => Bloquants(f).Count > 0),
            anciennes = liste.Count(f => JoursEnAttente(f, aujourdhui) >= JoursRetard),
            afournir = liste.Count(f => f.ProduitsAFournir > 0);

        var morceaux = new List<string> { liste.Count == 1 ? "1 instance en attente" : $"{liste.Count} instances en attente" };
        if (pretes > 0)
        {
            morceaux.Add(pretes == 1 ? "1 prête à signer" : $"{pretes} prêtes à signer");
        }
        if (signaturesPassees > 0)
        {
            morceaux.Add(signaturesPassees == 1 ? "1 signature dépassée" : $"{signaturesPassees} signatures dépassées");
        }
        if (bloquees > 0)
        {
            morceaux.Add(bloquees == 1 ? "1 bloquée" : $"{bloquees} bloquées");
        }
        if (anciennes > 0)
        {
            // This part is always plural, whatever the count.
            morceaux.Add($"{anciennes} en attente depuis {JoursRetard} j ou plus");
        }
        if (afournir > 0)
        {
            morceaux.Add(afournir == 1 ? "1 avec produits à fournir" : $"{afournir} avec produits à fournir");
        }
        return string.Join(" · ", morceaux);
    }

    /// <summary>
    /// L'argent déjà avancé, nommé. <c>null</c> quand la liste n'en porte aucun.
    /// </summary>
    public static string? SyntheseMontant(IEnumerable<FaitsInstance> instances)
    {
        // Amounts are summed as signed values; only a positive total is shown.
        var montant = instances.Sum(f => f.AvanceCnas);
        return montant > 0
            ? montant.ToString("N2", Fr) + " DA avancés pour la CNAS, en attente de signature"
            : null;
    }

    /// <summary>Tronque avec ellipse au-delà de <paramref name="max"/> caractères.</summary>
    private static string Court(string t, int max)
        => t.Length > max ? t[..(max - 1)] + "…" : t;

    public static string NomCourt(string nom)
    {
        var t = nom.Trim();
        // A parenthesis within the first four characters is kept, so a name that starts with one
        // is not cut down to almost nothing.
        var parenthese = t.IndexOf('(');
        if (parenthese > 3)
        {
            t = t[..parenthese].Trim();
        }
        // Example: a 30-character name becomes its first 25 characters plus "…", 26 in all.
        return Court(t, 26);
    }

    /// <summary>
    /// A fixed fr-FR culture so that dates, capitals and the N2 amounts do not depend on the
    /// machine's settings.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
