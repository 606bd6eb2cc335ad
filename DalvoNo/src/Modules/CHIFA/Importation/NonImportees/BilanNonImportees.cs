using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees
{
  /// <summary>
  /// Bilan d'un passage : tout ce qu'il faut savoir pour afficher la barre, plus de quoi dire NON
  /// (« pas de panne connue ») sans mentir quand on ne sait pas.
  /// </summary>
  public sealed class BilanNonImportees
  {
    /// <summary>
    /// Both sets are compared on keys produced by FacturesNonImportees.Cle, so StatutDe must
    /// normalise the same way.
    /// </summary>
    private readonly HashSet<string> _clesAImporter;
    private readonly HashSet<string> _clesImportees;

    public BilanNonImportees(
      EtatBilanNonImportees etat,
      IReadOnlyList<FactureNonImportee> factures,
      IReadOnlyCollection<string> clesImportees,
      DateTime depuis,
      DateTime luLe,
      int nbFacturesLues)
    {
      this.Etat = etat;
      this.Factures = factures;
      this.Depuis = depuis;
      this.LuLe = luLe;
      this.NbFacturesLues = nbFacturesLues;
      this._clesAImporter = factures.Select(f => FacturesNonImportees.Cle(f.NumFact)).ToHashSet();
      // An existing HashSet is reused rather than copied, so later changes the caller makes to it
      // show up in StatutDe.
      this._clesImportees = clesImportees as HashSet<string> ?? clesImportees.ToHashSet();
      // Invoices issued today are excluded here; the totals and counts below cover ANotifier only,
      // not Factures.
      this.ANotifier = factures.Where(f => !f.EstRecente).ToList();
    }

    public EtatBilanNonImportees Etat { get; }

    public bool EstEtabli => this.Etat == EtatBilanNonImportees.Etabli;

    /// <summary>Toutes les factures imputées, y compris les émissions du jour — pour le détail déplié.</summary>
    public IReadOnlyList<FactureNonImportee> Factures { get; }

    /// <summary>
    /// Ce que la barre annonce : les trous et les retards, pas les émissions du jour.
    /// Une facture remise ce matin est évidemment pas encore importée — l'annoncer serait du bruit.
    /// </summary>
    public IReadOnlyList<FactureNonImportee> ANotifier { get; }

    /// <summary>Début de la fenêtre regardée.</summary>
    public DateTime Depuis { get; }

    public DateTime LuLe { get; }

    public int NbFacturesLues { get; }

    public int Nombre => this.ANotifier.Count;

    public int NombreEnRetard => this.ANotifier.Count(f => f.EstEnRetard);

    public int NombreAvecInstance => this.ANotifier.Count(f => f.InstanceEnAttente);

    public decimal TotalPartCaisse => this.ANotifier.Sum(f => f.Facture.MontOff);

    public decimal TotalPartAssure => this.ANotifier.Sum(f => f.Facture.MontAs);

    /// <summary>
    /// Null when nothing needs notifying.
    /// </summary>
    public FactureNonImportee PlusAncienne => this.ANotifier.Count == 0 ? null : this.ANotifier.MinBy(f => f.DateFact);

    /// <summary>
    /// Numéros exacts à aller demander au logiciel CHIFA, un par facture, dans l'ordre de lecture.
    /// C'est ce qu'un opérateur colle quelque part : il ne reconstitue rien de sa tête,
    /// et chaque numéro pointe une facture identifiable sans ambiguïté.
    /// </summary>
    public List<string> NumerosBruts() => this.Factures.Select(f => f.Facture.NumFact).ToList();

    /// <summary>
    /// Statut d'une facture de ce bilan, relu à l'instant plutôt que mémorisé au scan.
    /// Une facture peut passer fantôme entre deux affichages, sans nouveau scan.
    /// </summary>
    public StatutImportFacture StatutDe(string numFact, char? etat)
    {
      // A cancellation ('A') wins over everything else, even when the bilan is not established.
      if (etat == 'A')
        return StatutImportFacture.Annulee;

      if (!this.EstEtabli || string.IsNullOrWhiteSpace(numFact))
        return StatutImportFacture.Inconnu;

      var cle = FacturesNonImportees.Cle(numFact);

      if (this._clesAImporter.Contains(cle))
        return StatutImportFacture.AImporter;

      // Pas à importer tout en étant déjà en base : l'importation VRAIE a rattrapé cette facture
      // après le passage qui nous a servi de référence. Distinct du tiret (Inconnu) : celui-ci
      // veut dire "on ne savait pas", celui-là "on savait, il y a quelques instants seulement".
      if (this._clesImportees.Contains(cle))
        return StatutImportFacture.Importee;

      // Absente des deux = fantôme, dans sa dernière seconde.
      return StatutImportFacture.Inconnu;
    }

    /// <summary>
    /// Shared empty instance: its Inconnu state makes StatutDe answer Inconnu for every invoice
    /// that is not cancelled.
    /// </summary>
    public static readonly BilanNonImportees Vide = new BilanNonImportees(
      EtatBilanNonImportees.Inconnu, Array.Empty<FactureNonImportee>(), Array.Empty<string>(),
      DateTime.MinValue, DateTime.MinValue, 0);
  }
}
