/*
 * Read-only row model for one invoice header in an exploration grid. FacturesJournalViewModel
 * fills the scalar properties through its projector, and its display command later assigns Lignes.
 * The derived text and badge properties are recomputed from the raw fields through ChifaCodes on
 * every read. Lignes and EstDeploye raise change notifications via BindableBase, so the bound view
 * refreshes when details are loaded or the row is expanded.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Ressources.Controls;
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Entête d'une facture envoyée à la CAM, pour l'écran d'exploration (read-only).</summary>
public class FactureJournalEntry : BindableBase, IPKable<string>
{
    private bool estDeploye;
    private List<LigneFactureEntry> lignes = [];

    public string? Id               { get; set; }
    public string? NumFact          { get; set; }
    public DateTime? DateFact       { get; set; }
    public string? NumAssure        { get; set; }
    public string? RangAd           { get; set; }
    public string? BeneficiaireNom  { get; set; }
    public string? BeneficiairePrenom { get; set; }
    public string? NumBord          { get; set; }
    public string? CodeCentre       { get; set; }
    public char?   Etat             { get; set; }
    public string? Prescripteur     { get; set; }
    public DateOnly? DateSoin       { get; set; }
    public decimal? MontFact        { get; set; }
    public decimal? MontAs          { get; set; }
    public decimal? MontOff         { get; set; }
    public int      NbLignes        { get; set; }

    public string  DateStr          => ChifaCodes.Texte(DateFact);
    public string  DateSoinStr      => ChifaCodes.Texte(DateSoin);
    public string  EtatLabel        => ChifaCodes.EtatFacture(Etat);
    public BadgeModel EtatBadge     => ChifaCodes.EtatFactureBadge(Etat);
    /// <summary>
    /// Trim drops the separating space when either name part is null or empty; if both are null the
    /// result is an empty string.
    /// </summary>
    public string  BeneficiaireComplet => $"{BeneficiaireNom} {BeneficiairePrenom}".Trim();

    /// <summary>
    /// Example: NumAssure "123" with RangAd "02" gives "123 / 02"; a null, empty or whitespace
    /// RangAd shows the number alone.
    /// </summary>
    public string  AssureLabel      => string.IsNullOrWhiteSpace(RangAd) ? NumAssure! : $"{NumAssure} / {RangAd}";
    public BadgeModel RangBadge     => ChifaCodes.RangBadge(RangAd);

    /// <summary>Lignes chargées à la demande (lecture seule).</summary>
    public List<LigneFactureEntry> Lignes
    {
        get => lignes;
        set => SetProperty(ref lignes, value);
    }

    /// <summary>Détail des lignes affiché en sous-ligne dépliable.</summary>
    public bool EstDeploye
    {
        get => estDeploye;
        set => SetProperty(ref estDeploye, value);
    }
}
