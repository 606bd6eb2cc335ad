/*
 * Turns CHIFA archive entities into flat row records through expression trees meant for a LINQ
 * Select, so the query reads only the listed columns and the line count. The VersDto overloads
 * then turn those rows into the mobile journal DTOs in memory. That step replaces missing amounts
 * with 0, decodes state and date codes through ChifaCodes, and turns reimbursable flags into
 * Oui/Non text. Rows are projected first and converted second.
 */
using System.Linq.Expressions;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Vues relationnelles minces (EF Core → PostgreSQL) pour le lecteur de
/// l'archive CHIFA : facture d'honoraire (<see cref="Facture"/>), facture CM
/// (<see cref="FactureCm"/>) et table des medicaments (<see cref="Medicament"/>).
/// Une projection = un mappage fixe : chaque requete demande un jeu de COLONNES
/// restreint, jamais l'enregistrement brut.
/// </summary>
internal static class ChifaProjections
{
    /// <summary>
    /// BenefNom and BenefPrenom come from the optional Beneficiaire navigation, and NbLignes counts
    /// the invoice's DetailFacts.
    /// </summary>
    public record FactureRow(
        string? NumFact,
        DateTime? DateFact,
        string? NumAssure,
        string? RangAd,
        string? BenefNom,
        string? BenefPrenom,
        string? NumBord,
        string? CodeCentre,
        char? Etat,
        string? Prescripteur,
        DateOnly? DateSoin,
        decimal? MontFact,
        decimal? MontAs,
        decimal? MontOff,
        int NbLignes);

    public record FactureCmRow(
        string? NumFact,
        DateTime? DateFact,
        DateOnly? DateCm,
        string? NumAssure,
        string? RangAd,
        string? CodeCentre,
        string? NumBord,
        string? RefCm,
        int? DecisionCm,
        string? MotifCm,
        decimal? MontFact,
        decimal? MontAs,
        char? Etat);

    public record MedicamentRow(
        string? NumEnr,
        string? NomCom,
        string? NomDci,
        string? Dosage,
        string? Forme,
        string? Conditionnement,
        decimal? TarifRef,
        decimal? Taux,
        char? Remboursable,
        string? Laboratoire,
        string? Pays,
        string? CodeMedic);

    /// <summary>
    /// The null checks on Beneficiaire give null names when no beneficiary is linked.
    /// DetailFacts.Count is part of the projection, so only the number of lines is produced, not
    /// the lines themselves.
    /// </summary>
    public static readonly System.Linq.Expressions.Expression<Func<Facture, FactureRow>>
        ProjectionFacture = f => new FactureRow(
            f.NumFact, f.DateFact, f.NumAssure, f.RangAd,
            f.Beneficiaire != null ? f.Beneficiaire.Nom : null,
            f.Beneficiaire != null ? f.Beneficiaire.Prenom : null,
            f.NumBord, f.CodeCentre, f.Etat, f.Prescripteur, f.DateSoin,
            f.MontFact, f.MontAs, f.MontOff, f.DetailFacts.Count);

    public static readonly System.Linq.Expressions.Expression<Func<FactureCm, FactureCmRow>>
        ProjectionFactureCm = f => new FactureCmRow(
            f.NumFact, f.DateFact, f.DateCm, f.NumAssure, f.RangAd,
            f.CodeCentre, f.NumBord, f.RefCm, f.DecisionCm, f.MotifCm,
            f.MontFact, f.MontAs, f.Etat);

    /// <summary>
    /// Forme is a navigation, and only its LibelleCourt is kept; it is null when no form is linked.
    /// </summary>
    public static readonly System.Linq.Expressions.Expression<Func<Medicament, MedicamentRow>>
        ProjectionMedicament = m => new MedicamentRow(
            m.NumEnr, m.NomCom, m.NomDci, m.Dosage,
            m.Forme != null ? m.Forme.LibelleCourt : null,
            m.Conditionnement, m.TarifRef, m.Taux, m.Remboursable,
            m.Laboratoire, m.Pays, m.CodeMedic);

    /// <summary>
    /// The invoice number sits next to each line's DTO. When no medicament is linked, the
    /// commercial name falls back to NumEnr, and a null MontAs becomes 0. DureeEnJours rounds half
    /// away from zero: 2.5 gives 3, -2.5 gives -3, and null stays null.
    /// </summary>
    public record LigneRow(string NumFact, ChifaLigneFactureDto Ligne);

    /// <summary>Ligne d'une facture, avec le nom commercial du médicament.</summary>
    public static readonly Expression<Func<DetailFact, LigneRow>>
        ProjectionLigne = l => new LigneRow(l.NumFact, new ChifaLigneFactureDto(
            l.NumEnr, l.MedicamentNavigation != null ? l.MedicamentNavigation.NomCom : l.NumEnr, l.NumLot, l.Qte, l.Ppa,
            l.Mont, l.MontAs ?? 0m, l.Remboursable, l.Posologie, DureeEnJours(l.DureeTrait)));

    /// <summary>Duree stockee en numeric, arrondie au jour entier le plus proche.</summary>
    public static int? DureeEnJours(decimal? duree)
        => duree is { } x ? (int)decimal.Round(x, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// The beneficiary name is Nom + " " + Prenom, trimmed. If both are null, the result is " ",
    /// which trims to empty and becomes null. With Nom "A" and no Prenom, the name is "A". Null
    /// amounts become 0, and the last three DTO arguments are always null, null and false.
    /// </summary>
    public static DalvoNo.Portal.Contracts.Mobile.ChifaFactureJournalDto
        VersDto(FactureRow x)
        => new(
            x.NumFact, x.DateFact, x.NumAssure, x.RangAd,
            string.IsNullOrWhiteSpace((x.BenefNom + " " + x.BenefPrenom).Trim())
                ? null
                : (x.BenefNom + " " + x.BenefPrenom).Trim(),
            x.NumBord, x.CodeCentre,
            ChifaCodes.EtatFacture(x.Etat), x.Prescripteur, ChifaCodes.DateReelle(x.DateSoin),
            x.MontFact ?? 0, x.MontAs ?? 0, x.MontOff ?? 0, x.NbLignes,
            null, null, false);

    /// <summary>
    /// DateCm goes through ChifaCodes.DateReelle and Etat through EtatFacture. A null MontFact or
    /// MontAs becomes 0.
    /// </summary>
    public static Portal.Contracts.Mobile.ChifaFactureCmJournalDto VersDto(FactureCmRow x)
        => new(
            x.NumFact, x.DateFact, ChifaCodes.DateReelle(x.DateCm), x.NumAssure, x.RangAd,
            x.CodeCentre, x.NumBord, x.RefCm, x.DecisionCm, x.MotifCm,
            x.MontFact ?? 0, x.MontAs ?? 0, ChifaCodes.EtatFacture(x.Etat));

    /// <summary>
    /// A null TarifRef or Taux becomes 0, and Remboursable goes to text through OuiNon.
    /// </summary>
    public static Portal.Contracts.Mobile.ChifaMedicamentJournalDto VersDto(MedicamentRow x)
        => new(
            x.NumEnr, x.NomCom, x.NomDci, x.Dosage, x.Forme, x.Conditionnement,
            x.TarifRef ?? 0, x.Taux ?? 0, OuiNon(x.Remboursable),
            x.Laboratoire, x.Pays, x.CodeMedic);

    /// <summary>
    /// '1', 'O', 'o' and 'Y' give "Oui"; '0', 'N' and 'n' give "Non". Any other character comes
    /// back as itself, so 'y' gives "y", and null gives null.
    /// </summary>
    private static string? OuiNon(char? c) => c switch
    {
        '1' or 'O' or 'o' or 'Y' => "Oui",
        '0' or 'N' or 'n' => "Non",
        { } v => v.ToString(),
        _ => null,
    };
}
