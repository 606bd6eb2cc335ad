using System;
using System.Text.Json;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees
{
  /// <summary>
  /// Une facture CHIFA telle que vue côté logiciel CHIFA, vue ici pour être affichée à l'opérateur.
  /// </summary>
  public sealed class FactureNonImportee
  {
    /// <summary>
    /// Age and recency are computed by the caller; this class only formats them for display.
    /// </summary>
    public FactureNonImportee(FactureChifaApercu facture, int ageJours, bool estRecente, bool instanceEnAttente)
    {
      this.Facture = facture;
      this.AgeJours = ageJours;
      this.EstRecente = estRecente;
      this.InstanceEnAttente = instanceEnAttente;
    }

    public FactureChifaApercu Facture { get; }

    /// <summary>
    /// Numéro de facture nettoyé des espaces de fin.
    /// </summary>
    public string NumFact => this.Facture.NumFact.Trim();

    public DateTime DateFact => this.Facture.DateFact;

    /// <summary>Jours écoulés depuis l'émission (calendaire local).</summary>
    public int AgeJours { get; }

    /// <summary>Émise récemment, c'est-à-dire pas un retard.</summary>
    public bool EstRecente { get; }

    /// <summary>Une instance de la même UdO est déjà en attente d'import dans l'application — pas un trou, seulement pas encore saisi.</summary>
    public bool InstanceEnAttente { get; }

    /// <summary>
    /// Three days or more counts as late, independent of EstRecente; an invoice can therefore be
    /// neither recent nor late.
    /// </summary>
    public bool EstEnRetard => this.AgeJours >= 3;

    /// <summary>
    /// Example: Beneficiaire "Ali " with Rang "2" gives "Ali (2)"; an empty Rang adds nothing.
    /// </summary>
    public string BeneficiaireAffiche => (string.IsNullOrWhiteSpace(this.Facture.Beneficiaire) ? "Bénéficiaire inconnu" : this.Facture.Beneficiaire.Trim())
      + (string.IsNullOrWhiteSpace(this.Facture.Rang) ? null : " (" + this.Facture.Rang.Trim() + ")");

    /// <summary>
    /// Example: 0 gives "aujourd'hui", 1 gives "hier", 5 gives "il y a 5 j".
    /// </summary>
    public string AgeLibelle => this.AgeJours switch { 0 => "aujourd'hui", 1 => "hier", _ => $"il y a {this.AgeJours} j" };

    public string DateLibelle => this.DateFact.ToString("dd/MM/yyyy HH:mm", FacturesNonImportees.Fr);

    public string PartCaisseLibelle => FacturesNonImportees.Da(this.Facture.MontOff);

    public string PartAssureLibelle => FacturesNonImportees.Da(this.Facture.MontAs);

    /// <summary>
    /// Counts of 0 or 1 use the singular form.
    /// </summary>
    public string ProduitsLibelle => this.Facture.NbLignes > 1 ? $"{this.Facture.NbLignes} produits" : $"{this.Facture.NbLignes} produit";
  }
}
