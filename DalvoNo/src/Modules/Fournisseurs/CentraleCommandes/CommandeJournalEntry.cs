/*
 * Rows for the supplier order journal. CommandeJournalEntry holds one order's header, totals,
 * status and lines. LigneCommandeJournalEntry holds one line with its prices, bonus, supplier
 * availability and expiry. The display strings are computed properties that map enum values to
 * French labels and format dates and bonuses; they fall back to the enum name or a dash.
 */
using System.Windows.Controls;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using System.Windows;
using System.Windows.Documents;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;
/// <summary>
/// Entrée du journal des commandes fournisseurs (tous statuts).
/// Les lignes portent les badges disponibilité et les prix tarif/achat.
/// </summary>
public class CommandeJournalEntry : BindableBase, IPKable<Guid>
{
    private CommandeStatut _statut;

    public Guid   Id              { get; set; }
    public DateTime Date          { get; set; }
    public Guid   FournisseurId   { get; set; }
    public string FournisseurNom  { get; set; } = null!;
    public string? Employe        { get; set; }
    public int    TotalLignes     { get; set; }
    public decimal TotalQte       { get; set; }
    public decimal TotalMontant   { get; set; }
    public string? Observation    { get; set; }
    /// <summary>
    /// Only Statut raises change notification, and a real change also notifies StatutLabel so a
    /// bound label refreshes; the other header properties are plain setters.
    /// </summary>
    public CommandeStatut Statut
    {
        get => _statut;
        set { if (SetProperty(ref _statut, value)) RaisePropertyChanged(nameof(StatutLabel)); }
    }

    /// <summary>
    /// Values not listed show their enum name.
    /// </summary>
    public string StatutLabel => Statut switch
    {
        CommandeStatut.Brouillon => "Brouillon",
        CommandeStatut.Envoyee   => "Envoyée",
        CommandeStatut.Recue     => "Reçue",
        CommandeStatut.Annulee   => "Annulée",
        _                        => Statut.ToString(),
    };

    /// <summary>
    /// Day/month/year with 24-hour time.
    /// </summary>
    public string DateStr => Date.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<LigneCommandeJournalEntry> Lignes { get; set; } = [];
}

// ── Ligne avec infos bordereau ────────────────────────────────────────────────
public class LigneCommandeJournalEntry
{
    public string   NomProduit     { get; set; } = null!;
    public decimal  QteCommandee   { get; set; }
    public decimal  Gratuites      { get; set; }
    public decimal  PrixTarif      { get; set; }
    public decimal  PrixAchat      { get; set; }
    public decimal  MontantLigne   { get; set; }
    public TypeBonus TypeBonus     { get; set; }
    public decimal  ValeurBonus    { get; set; }

    // ── Bordereau ──
    public DisponibiliteFournisseur Disponibilite { get; set; }
    public DateTime? Expiration      { get; set; }
    /// <summary>
    /// HasBonus and BonusLabel share the ValeurBonus &gt; 0 test, so a zero or negative bonus shows
    /// "—" whatever TypeBonus is; otherwise the type label is joined to the text from
    /// BonusUnite.Afficher.
    /// </summary>
    public bool HasBonus             => ValeurBonus > 0;
    public string BonusLabel         => ValeurBonus > 0
        ? TypeBonusLabel(TypeBonus) + " " + BonusUnite.Afficher(TypeBonus, ValeurBonus)
        : "—";
    /// <summary>
    /// NON_DISPONIBLE is shown as "Rupture"; unlisted values show their enum name.
    /// </summary>
    public string DisponibiliteLabel => Disponibilite switch
    {
        DisponibiliteFournisseur.DISPONIBLE        => "Disponible",
        DisponibiliteFournisseur.NON_DISPONIBLE    => "Rupture",
        DisponibiliteFournisseur.DISPONIBLE_QUOTA  => "Quota",
        _                                          => Disponibilite.ToString(),
    };
    /// <summary>
    /// A missing expiration shows "—".
    /// </summary>
    public string ExpirationStr      => Expiration?.ToString("dd/MM/yyyy") ?? "—";

    /// <summary>
    /// For example, UG_Qte gives "UG Qté"; other types fall back to the enum name.
    /// </summary>
    private static string TypeBonusLabel(TypeBonus t) => t switch
    {
        TypeBonus.Ristourne  => "Ristourne",
        TypeBonus.UG_Pourcent => "UG %",
        TypeBonus.UG_Qte      => "UG Qté",
        _                    => t.ToString()
    };
}
