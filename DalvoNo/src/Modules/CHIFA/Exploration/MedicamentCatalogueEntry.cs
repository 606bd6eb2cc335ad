/*
 * Read-only row model for one catalogue drug, filled by MedicamentCatalogueViewModel's projector
 * and given its price history through Tarifs when the row is consulted. Raw single-character codes
 * (Remboursable, Generic, Tableau) are turned into labels and badges that are recomputed on every
 * read. Only Tarifs raises change notifications through BindableBase.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Ressources.Controls;
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Médicament du catalogue CHIFA, pour l'écran d'exploration (read-only).</summary>
public class MedicamentCatalogueEntry : BindableBase, IPKable, IPKable<int>
{
    private List<TarifEntry> tarifs = [];

    public int      Id             { get; set; }
    public string?  NumEnr         { get; set; }
    public string?  NomCom         { get; set; }
    public string?  NomDci         { get; set; }
    public string?  Dosage         { get; set; }
    public string?  FormeLibelle   { get; set; }
    public string?  Conditionnement{ get; set; }
    public decimal? TarifRef       { get; set; }
    public decimal? Taux           { get; set; }
    public char?    Remboursable   { get; set; }
    public string?  Laboratoire    { get; set; }
    public string?  Pays           { get; set; }
    public string?  CodeMedic      { get; set; }
    public char?    Generic        { get; set; }
    public char?    Medic          { get; set; }
    public char?    Tableau        { get; set; }
    public string?  Observation    { get; set; }

    /// <summary>Désignation complète du médicament (nom + dosage + forme + conditionnement).</summary>
    public string  DesignationComplete =>
        $"{NomCom} {Dosage} {FormeLibelle} {Conditionnement}".Trim();

    public string  RemboursableLabel => OuiNon(Remboursable);
    public string  GeneriqueLabel    => OuiNon(Generic);
    public string  TableauLabel      => Tableau is null ? "—" : Tableau.ToString()!;
    /// <summary>
    /// Format 0.## keeps at most two decimals and drops trailing zeros: a Taux of 12.50 gives "12.5
    /// %".
    /// </summary>
    public string  TauxLabel         => Taux is null ? "—" : $"{Taux:0.##} %";

    public BadgeModel RemboursableBadge => ChifaCodes.OuiNonBadge(Remboursable, "Remboursé", "Non remb.");
    public BadgeModel GeneriqueBadge    => Generic switch
    {
        '1' or 'O' or 'o' => new BadgeModel(BadgeVariant.Blue, "Générique", "Ⓖ"),
        '0' or 'N' or 'n' => new BadgeModel(BadgeVariant.Gray, "Princeps"),
        _                 => new BadgeModel(BadgeVariant.Gray, "—")
    };
    /// <summary>
    /// Null, a space or '0' count as outside any table; any other character t gives a red "Tableau
    /// t" badge, e.g. '2' gives "Tableau 2".
    /// </summary>
    public BadgeModel TableauBadge      => Tableau switch
    {
        null or ' ' or '0' => new BadgeModel(BadgeVariant.Gray, "Hors tableau"),
        var t              => new BadgeModel(BadgeVariant.Red, $"Tableau {t}", "⚠")   // restreint
    };

    /// <summary>Historique des tarifs de référence de ce médicament.</summary>
    public List<TarifEntry> Tarifs
    {
        get => tarifs;
        set => SetProperty(ref tarifs, value);
    }

    /// <summary>
    /// 'Y' maps to "Oui" here but not in GeneriqueBadge; an unrecognised character is shown as
    /// itself, e.g. 'X' gives "X".
    /// </summary>
    private static string OuiNon(char? c) => c switch
    {
        '1' or 'O' or 'o' or 'Y' => "Oui",
        '0' or 'N' or 'n'        => "Non",
        null                     => "—",
        _                        => c.ToString()!
    };
}
