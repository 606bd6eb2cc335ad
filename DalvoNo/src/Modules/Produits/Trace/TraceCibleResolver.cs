using System.Collections.Concurrent;
using System.Reflection;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;
/// <summary>
/// Construit le <see cref="CibleTrace"/> d'une ligne <b>quelconque</b> — le « curseur universel »
/// qui ne demande pas à la ligne d'implémenter <see cref="ITraceable"/>.
/// <para>
/// Ordre : un <see cref="ITraceable"/> répond lui-même ; un <c>LigneEntreeSet</c> ou un
/// <c>ProduitSet</c> est lu directement ; à défaut une <b>découverte structurelle</b> par réflexion
/// cherche la forme typique (un champ <c>…LigneEntreeId</c>/<c>…LigneEntreeSetId</c>, un
/// <c>…ProduitId</c>/<c>…ProduitSetId</c>, un champ <c>CodeCnas</c>/<c>CodeCNAS</c>, ou, en
/// dernier ressort, un nom de produit en clair). Les lignes qui n'exposent rien de cela résolvent
/// un curseur vide.
/// </para>
/// <para>
/// La découverte est <b>mise en cache par type</b> : on inspecte un type une fois puis on garde ses
/// lecteurs, réutilisés à chaque appel.
/// </para>
/// </summary>
public static class TraceCibleResolver
{
    /// <summary>Noms de l'identifiant de lot (entier) qui font d'une propriété le « curseur de lot ».</summary>
    internal static readonly string[] NomsLot = { "LigneEntreeId", "LigneEntreesId", "LigneEntreeSetId" };

    /// <summary>Noms de l'identifiant de produit (Guid ou texte).</summary>
    internal static readonly string[] NomsProduit = { "ProduitId", "ProduitSetId", "IdProduit" };

    /// <summary>Noms d'un code CNAS à porter tel quel.</summary>
    internal static readonly string[] NomsCnas = { "CodeCnas", "CodeCNAS", "NumEnr" };

    /// <summary>
    /// Noms du <b>numéro</b> de lot en clair : leur présence, avec un <c>CodeBarre</c>, fait lire ce
    /// dernier comme code de lot.
    /// </summary>
    internal static readonly string[] NomsNumeroLot = { "Lot", "NumeroLot", "NumLot" };

    /// <summary>
    /// Noms d'un nom de produit porté en clair, lu en dernier ressort.
    /// </summary>
    internal static readonly string[] NomsNomProduit = { "NomCommercial", "NomProduit", "ProduitNom", "Produit" };

    private static readonly ConcurrentDictionary<Type, Lecteurs> _cache = new();

    /// <summary>Curseur universel d'une ligne (une ligne absente ou sans clé donne un curseur vide).</summary>
    public static CibleTrace Resoudre(object? ligne)
    {
        // A null row yields the default cursor, whose LotId is 0 and ProduitId is Guid.Empty, so
        // EstVide is true.
        if (ligne is null) return default;
        try
        {
            if (ligne is ITraceable t) return t.CibleTrace;                            // 1. le type dit lui-même
            if (ligne is LigneEntreeSet lem) return new CibleTrace(lem.Id, lem.ProduitId, null); // 2. les types connus
            if (ligne is ProduitSet pr) return new CibleTrace(0, pr.Id, null);
            // GetOrAdd may run Decouvrir twice for the same type under contention; both results
            // are equivalent, so either one kept is fine.
            var lecteurs = _cache.GetOrAdd(ligne.GetType(), Decouvrir);                 // 3. forme reconnue par les noms des propriétés
            if (lecteurs.Vide) return default;

            // Math.Max clamps a negative id to 0, so AUnLot never counts it and the CodeLot
            // fallback can still apply.
            var lot = Math.Max(0, Lire(lecteurs.Lot, ligne, 0));                        // un id négatif vaut 0
            // CodeLot is read only when no lot id was found, so a row never carries both a lot id
            // and a scanned code.
            var codeLot = lot > 0 ? null : Vide(Lire(lecteurs.CodeLot, ligne, null));   // le code de lot, seulement s'il n'y a pas déjà un id lot
            var produit = Lire(lecteurs.Produit, ligne, Guid.Empty);
            var aCode = lot > 0 || codeLot is not null || produit != Guid.Empty;
            // The CNAS code is only a fallback: any lot id, lot code or product Guid suppresses
            // it, so the cursor keeps the strongest key.
            var cnas = aCode ? null : Vide(Lire(lecteurs.Cnas, ligne, null));           // le code CNAS, seulement s'il n'y a pas déjà un code
            // The plain product name is read only when every other key is missing; for example, a
            // row with only NomProduit gives a cursor with NomProduit set and AUnProduit true.
            var nomEnClair = (aCode || cnas is not null) ? null : Vide(Lire(lecteurs.Nom, ligne, null)); // le nom de produit, seulement en dernier ressort
            return new CibleTrace(lot, produit, cnas, CodeLot: codeLot, NomProduit: nomEnClair);
        }
        catch
        {
            // Errors from the type checks, the cache or the constructor all end here as an empty
            // cursor, so a context menu never fails because of a row.
            return default;                                                             // toute erreur donne un curseur vide
        }
    }

    /// <summary>
    /// Whitespace-only text becomes null so the "already have a key" checks ignore it; other text
    /// is trimmed.
    /// </summary>
    private static string? Vide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Lit un champ de la découverte structurelle sans laisser sortir l'exception d'un getter.</summary>
    private static T? Lire<T>(Func<object, T>? lecteur, object ligne, T? defaut)
    {
        if (lecteur is null) return defaut;
        try
        {
            return lecteur(ligne);
        }
        catch
        {
            // This per-reader catch lets one failing getter drop only that key while the others
            // are still read.
            return defaut;                                                                        // un getter qui jette : « rien » lu
        }
    }

    /// <summary>
    /// Un type de ligne a-t-il un « curseur traçable » (un type connu ou une clé découvrable) ?
    /// </summary>
    public static bool EstTracable(Type type)
    {
        if (typeof(ITraceable).IsAssignableFrom(type) || typeof(LigneEntreeSet).IsAssignableFrom(type) || typeof(ProduitSet).IsAssignableFrom(type)) return true;
        // This shares the per-type cache with Resoudre, so asking first also prepares the readers
        // for later calls.
        return !_cache.GetOrAdd(type, Decouvrir).Vide;
    }

    private static Lecteurs Decouvrir(Type type)
    {
        // Indexers are excluded because GetValue without index arguments would throw on them.
        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
        var lecteurs = new Lecteurs();

        // Names are tried in array order, so the first name in NomsLot, NomsProduit and the other
        // lists wins when several match; the type must match exactly.
        static PropertyInfo? Choisir(List<PropertyInfo> props, string[] noms, params Type[] types)
            => noms.Select(n => props.FirstOrDefault(p => p.Name == n && types.Contains(p.PropertyType))).FirstOrDefault(pi => pi != null);

        // Le code de lot : un entier nommé d'après la ligne d'entrée, ou à défaut une navigation LigneEntreeSet.
        var lot = Choisir(props, NomsLot, typeof(int), typeof(int?));
        // The reader is built only for int or int? properties; a null int? reads as 0.
        if (lot is not null) lecteurs.Lot = o => lot.GetValue(o) is int l ? l : 0;
        else if (props.FirstOrDefault(p => typeof(LigneEntreeSet).IsAssignableFrom(p.PropertyType)) is { } navLot)
            lecteurs.Lot = o => navLot.GetValue(o) is LigneEntreeSet lem ? lem.Id : 0;
        // Le code de lot lu tel quel (le numéro écrit/scanné), seulement s'il n'y a pas déjà un id lot.
        if (lecteurs.Lot is null
            && Choisir(props, new[] { "CodeBarre" }, typeof(string)) is { } codeBarre
            && Choisir(props, NomsNumeroLot, typeof(string)) is not null)
        {
            // CodeBarre counts as a lot code only when a lot-number property also exists, which
            // distinguishes lot rows from product barcodes.
            lecteurs.CodeLot = o => codeBarre.GetValue(o) as string;
        }

        // Le code de produit : un Id (Guid), un texte, une navigation ProduitSet ou l'Id d'une ligne portant un nom commercial.
        var produit = Choisir(props, NomsProduit, typeof(Guid), typeof(Guid?));
        // Guid properties take priority over string ones; a text id that does not parse gives
        // Guid.Empty.
        if (produit is not null) lecteurs.Produit = o => ResolveProduitId(o, produit);
        else if (Choisir(props, NomsProduit, typeof(string)) is { } produitTexte)
            lecteurs.Produit = o => ParserGuid(produitTexte.GetValue(o) as string);
        else if (props.FirstOrDefault(p => typeof(ProduitSet).IsAssignableFrom(p.PropertyType)) is { } navProduit)
            lecteurs.Produit = o => navProduit.GetValue(o) is ProduitSet prs ? prs.Id : Guid.Empty;
        else if (Choisir(props, new[] { "Id" }, typeof(Guid)) is { } idGuid &&
                Choisir(props, new[] { "NomCommercial" }, typeof(string)) is not null)
            lecteurs.Produit = o => idGuid.GetValue(o) is Guid id ? id : Guid.Empty;

        // Cnas is discovered regardless of the other keys; Resoudre decides later whether to use
        // it.
        if (Choisir(props, NomsCnas, typeof(string)) is { } cnas) lecteurs.Cnas = o => cnas.GetValue(o) as string;

        // The name reader exists only when no other key was found, so a type with, say, a Guid
        // ProduitId never exposes its NomCommercial as a name.
        if (lecteurs.Lot is null && lecteurs.CodeLot is null && lecteurs.Produit is null && lecteurs.Cnas is null
            && Choisir(props, NomsNomProduit, typeof(string)) is { } nom) lecteurs.Nom = o => nom.GetValue(o) as string;
        return lecteurs;
    }

    /// <summary>
    /// Accepte un <c>Guid?</c> ou un <c>Guid</c> exposé comme objet.
    /// </summary>
    private static Guid ResolveProduitId(object? o, PropertyInfo produit)
    {
        var value = produit.GetValue(o);
        // A null Guid? boxes to null and so yields Guid.Empty.
        return value is Guid g ? g : Guid.Empty;
    }

    private static Guid ParserGuid(string? s) => Guid.TryParse(s, out var g) ? g : Guid.Empty;

    private sealed class Lecteurs
    {
        public Func<object, int>? Lot;
        public Func<object, string?>? CodeLot;  // le numéro de lot écrit/scanné, lu dans CodeBarre
        public Func<object, Guid>? Produit;
        public Func<object, string?>? Cnas;
        public Func<object, string?>? Nom;  // un nom de produit lu tel quel (découverte en dernier ressort)
        /// <summary>
        /// A type counts as traceable when at least one reader was found, even if every value read
        /// later turns out empty.
        /// </summary>
        public bool Vide => Lot is null && CodeLot is null && Produit is null && Cnas is null && Nom is null;
    }
}
