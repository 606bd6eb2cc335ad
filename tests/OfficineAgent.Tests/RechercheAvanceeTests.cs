/*
 * Tests RechercheAvancee on four in-memory sales. Appliquer turns JSON criteria into filters on a
 * queryable, guided by preset definitions. ConstruireSchema describes the same definitions as
 * fields with an editor, an initial operator and, for enums, choices. The definitions give a
 * starting operator per path, an extra path that Numero also searches with OR, and a fixed value
 * for Etat.
 */
using System.ComponentModel;
using DalvoNo.Core.Searching;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts.Mobile;

namespace OfficineAgent.Tests;

public class RechercheAvanceeTests
{
    /// <summary>
    /// Reglee carries a Description so that the schema test can check its display label.
    /// </summary>
    public enum Etat { Ouverte, [Description("Réglée")] Reglee }

    public class Client { public string Nom { get; set; } = ""; }

    public class Vente
    {
        public int Id { get; set; }
        public string Numero { get; set; } = "";
        public string NumeroAvoir { get; set; } = ""; // not null: the query runs in memory here, not in SQL
        public DateOnly Jour { get; set; }
        public Etat Etat { get; set; }
        public Client Client { get; set; } = new();
    }

    public class Tournee { public List<Vente> Ventes { get; set; } = []; }

    private static readonly Vente[] Ventes =
    [
        new() { Id = 1, Numero = "V-100", Jour = new(2026, 1, 5), Etat = Etat.Reglee, Client = new() { Nom = "Benali" } },
        new() { Id = 2, Numero = "V-200", NumeroAvoir = "A-100", Jour = new(2026, 2, 5), Etat = Etat.Reglee, Client = new() { Nom = "Benali" } },
        new() { Id = 3, Numero = "V-300", Jour = new(2026, 3, 5), Etat = Etat.Ouverte, Client = new() { Nom = "Haddad" } },
        new() { Id = 4, Numero = "V-400", Jour = new(2026, 1, 20), Etat = Etat.Reglee, Client = new() { Nom = "Haddad" } },
    ];

    /// <summary>
    /// Jour appears twice, once per bound, so a date range uses both definitions.
    /// </summary>
    private static List<FixedCriterionDefinition> Definitions() =>
    [
        new("Numero") { InitialOperator = SearchOperator.StartsWith, OrAlsoPropertyPaths = ["NumeroAvoir"] },
        new("Client.Nom") { InitialOperator = SearchOperator.StartsWith },
        new("Jour") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new("Jour") { InitialOperator = SearchOperator.LessThanOrEqual },
        new("Etat") { InitialOperator = SearchOperator.Equals, IsValueFixed = true, InitialValue = Etat.Reglee },
    ];

    [Fact]
    public void Appliquer_combine_les_criteres_avec_le_chemin_de_repli_et_la_valeur_figee()
    {
        var criteres = """
            [{"chemin":"Jour","operateur":"GreaterThanOrEqual","valeur":"2026-01-01"},
             {"chemin":"Jour","operateur":"LessThanOrEqual","valeur":"2026-02-28"},
             {"chemin":"Numero","operateur":"StartsWith","valeur":"A-1"},
             {"chemin":"Etat","operateur":"Equals","valeur":"Ouverte"}]
            """;

        // Trace: sales 1, 2 and 4 fall within the two dates and sale 3 does not. Of those, only
        // sale 2 has a Numero or NumeroAvoir starting with "A-1". The sent "Ouverte" is replaced
        // by Reglee, which sale 2 has.
        var ids = RechercheAvancee.Appliquer(Ventes.AsQueryable(), Definitions(), criteres).Select(v => v.Id).ToList();

        // "A-1" matches only through NumeroAvoir; Etat keeps its fixed value Reglee whatever is sent.
        Assert.Equal([2], ids);
        // Blank criteria text filters nothing, so all four sales come back.
        Assert.Equal(4, RechercheAvancee.Appliquer(Ventes.AsQueryable(), Definitions(), " ").Count());
    }

    [Fact]
    public void Appliquer_refuse_un_champ_que_le_schema_ne_propose_pas()
    {
        // Id is a property of Vente but has no definition, so a criterion on it is refused with
        // code critere_invalide.
        var ex = Assert.Throws<ErreurMetierException>(() => RechercheAvancee.Appliquer(Ventes.AsQueryable(), Definitions(),
            """[{"chemin":"Id","operateur":"Equals","valeur":"1"}]"""));
        Assert.Equal("critere_invalide", ex.CodeErreur);
    }

    [Fact]
    public void ConstruireSchema_decrit_chaque_champ_preregle()
    {
        var schema = RechercheAvancee.ConstruireSchema("ventes", typeof(Vente), Definitions());

        Assert.Equal(["Numero", "Client.Nom", "Jour", "Jour", "Etat"], schema.Champs.Select(c => c.Chemin));
        // Index 3 is the second Jour definition, the upper bound, hence LessThanOrEqual.
        var jour = schema.Champs[3];
        Assert.Equal(EditeurRecherche.Date, jour.Editeur);
        Assert.Equal(OperateurRecherche.LessThanOrEqual, jour.OperateurInitial);
        var etat = schema.Champs[4];
        Assert.Equal(EditeurRecherche.Enum, etat.Editeur);
        Assert.True(etat.ValeurFigee);
        Assert.Equal([new ChoixEnum("Ouverte", "Ouverte"), new ChoixEnum("Reglee", "Réglée")], etat.Choix!);
    }

    [Fact]
    public void ConstruireSchema_garde_un_champ_pris_dans_une_collection()
        => Assert.Equal("Ventes.Numero", Assert.Single(RechercheAvancee.ConstruireSchema("tournees", typeof(Tournee), [new("Ventes.Numero")]).Champs).Chemin);
}
