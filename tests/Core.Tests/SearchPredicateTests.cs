/*
 * Tests search predicates against a catalogue of three products held in memory. WhereDeep filters
 * by a property path, an operator and a value. DynamicLinqPredicateBuilder produces Dynamic LINQ
 * text with positional parameters, and PredicateBuilder combines expression trees. Both builders
 * are checked to make AND bind tighter than OR.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using DalvoNo.Core.Searching;

namespace Core.Tests;

public class SearchPredicateTests
{
    /// <summary>
    /// A nested element type, so that a path can run through a collection, as in Lignes.Code.
    /// </summary>
    public sealed class Ligne { public string Code { get; set; } = ""; }

    public sealed class Produit
    {
        public string Nom { get; set; } = "";
        public decimal Prix { get; set; }
        public int Stock { get; set; }
        /// <summary>
        /// Nullable, so IsNull can match the product with no expiry.
        /// </summary>
        public DateTime? Peremption { get; set; }
        public List<Ligne> Lignes { get; set; } = [];
    }

    /// <summary>
    /// Each product covers its own cases. Paracetamol's expiry carries a time of 15:30, Paroxetine
    /// has no expiry and two lines, and Ibuprofene has no lines.
    /// </summary>
    private static readonly List<Produit> Catalogue =
    [
        new() { Nom = "Paracetamol 500", Prix = 40m, Stock = 12, Peremption = new DateTime(2027, 3, 1, 15, 30, 0), Lignes = [new() { Code = "A1" }] },
        new() { Nom = "Paroxetine", Prix = 120m, Stock = 0, Lignes = [new() { Code = "B2" }, new() { Code = "C3" }] },
        new() { Nom = "Ibuprofene", Prix = 100m, Stock = 5, Peremption = new DateTime(2026, 1, 1) },
    ];

    /// <summary>
    /// Names are sorted, so the assertions do not depend on the order the query returns.
    /// </summary>
    private static string[] Noms(IEnumerable<Produit> produits) => produits.Select(p => p.Nom).Order().ToArray();

    /// <summary>
    /// The null-forgiving operator lets a null value reach IsNull.
    /// </summary>
    private static string[] Filtrer(string chemin, SearchOperator op, object? valeur)
        => Noms(Catalogue.AsQueryable().WhereDeep(chemin, op, valeur!));

    [Fact]
    public void Each_operator_filters_the_list_on_its_property_path()
    {
        Assert.Equal(["Paracetamol 500", "Paroxetine"], Filtrer("Nom", SearchOperator.StartsWith, "Par"));
        Assert.Equal(["Paracetamol 500"], Filtrer("Nom", SearchOperator.Contains, "500"));
        // A text value is converted to the property's type.
        Assert.Equal(["Ibuprofene", "Paroxetine"], Filtrer("Prix", SearchOperator.GreaterThanOrEqual, "100"));
        // An int 100 is compared with decimal prices, and only 40 is below it.
        Assert.Equal(["Paracetamol 500"], Filtrer("Prix", SearchOperator.LessThan, 100));
        Assert.Equal(["Paroxetine"], Filtrer("Peremption", SearchOperator.IsNull, null));
        // A bare date matches the whole day, whatever the time of the stored value.
        Assert.Equal(["Paracetamol 500"], Filtrer("Peremption", SearchOperator.Equals, new DateTime(2027, 3, 1)));
        // A path through a collection matches when any element matches.
        Assert.Equal(["Paroxetine"], Filtrer("Lignes.Code", SearchOperator.Equals, "C3"));
        // Text operators are refused on other types.
        Assert.Throws<ArgumentException>(() => Filtrer("Prix", SearchOperator.Contains, "4"));
    }

    [Fact]
    public void And_binds_tighter_than_or_in_both_builders()
    {
        // (Nom starts with "Par" AND Prix < 50) OR Stock == 0
        var debut = DynamicLinqPredicateBuilder.BuildPredicateString("Nom", SearchOperator.StartsWith, "Par");
        var prix = DynamicLinqPredicateBuilder.BuildPredicateString("Prix", SearchOperator.LessThan, 50m);
        var rupture = DynamicLinqPredicateBuilder.BuildPredicateString("Stock", SearchOperator.Equals, 0);
        // And is applied first, then Or, giving nested parentheses. Parameters are renumbered @0
        // to @2 in the order they were combined.
        var (texte, parametres) = DynamicLinqPredicateBuilder.Or(DynamicLinqPredicateBuilder.And(debut, prix), rupture);

        Assert.Equal("((it.Nom.StartsWith(@0) AND it.Prix < @1) OR it.Stock == @2)", texte);
        // Paracetamol matches "Par" with 40 < 50. Paroxetine fails the price but has Stock 0.
        // Ibuprofene matches neither side.
        Assert.Equal(["Paracetamol 500", "Paroxetine"],
            Noms(Catalogue.AsQueryable().Where(texte, parametres.ToArray())));

        // The three lambdas use different parameter names, so combining them must bind them to one
        // parameter.
        Expression<Func<Produit, bool>> a = p => p.Nom.StartsWith("Par");
        Expression<Func<Produit, bool>> b = x => x.Prix < 50m;
        Expression<Func<Produit, bool>> c = y => y.Stock == 0;
        // The group keeps only Paracetamol. OrElse with Stock == 0 then adds Paroxetine.
        var groupe = PredicateBuilder.AndAlso(a, b);
        Assert.Equal(["Paracetamol 500", "Paroxetine"],
            Noms(Catalogue.AsQueryable().Where(PredicateBuilder.OrElse(groupe, c))));
        // AND instead of OR keeps only what both sides accept.
        Assert.Empty(Catalogue.AsQueryable().Where(PredicateBuilder.AndAlso(groupe, c)));
        // True is neutral for AND, so it does not widen the filter.
        Assert.Equal(["Paracetamol 500"],
            Noms(Catalogue.AsQueryable().Where(PredicateBuilder.AndAlso(PredicateBuilder.True<Produit>(), groupe))));
    }
}
