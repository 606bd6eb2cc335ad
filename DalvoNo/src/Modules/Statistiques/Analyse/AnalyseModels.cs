/*
 * Plain binding models for the statistics screens: tick-box filters, drop-down options,
 * pivot-table rows and cells, dashboard breakdown rows, chart series points and supplier options.
 * Only OptionFiltre raises change notification, and only for EstCoche. The other values are set
 * once when a row is built. The display strings format their numbers at read time. Each BarWidth
 * is filled in by whoever builds the row.
 */
using Prism.Mvvm;

namespace DalvoNo.Modules.Statistiques.Analyse;

// ── Filtres coches (fournisseurs, segments client) ───────────
public class OptionFiltre : BindableBase
{
    private bool _estCoche;
    public string Cle { get; set; }
    public string Libelle { get; set; }
    /// <summary>
    /// SetProperty raises PropertyChanged only when the value actually changes, so a bound checkbox
    /// and any listener stay in step with the filter.
    /// </summary>
    public bool EstCoche { get => _estCoche; set => SetProperty(ref _estCoche, value); }
}

// ── Option de liste déroulante (période, granularité, mesure) ─
public class OptionListe<T>
{
    public T Valeur { get; set; }
    public string Libelle { get; set; }
    /// <summary>
    /// Returning Libelle lets a ComboBox show the label without a display template.
    /// </summary>
    public override string ToString() => Libelle;
}

// ── Analyse croisée (tableau pivot avec mini-barres) ─────────
public class CelluleCroisee
{
    public decimal Valeur { get; set; }
    public bool Vide { get; set; }
    /// <summary>
    /// Vide separates an empty cell from a real zero: when Vide is true the cell shows a dash,
    /// whatever Valeur holds.
    /// </summary>
    public string Texte => Vide ? "—" : $"{Valeur:N2}";
    public double BarWidth { get; set; }
}

public class LigneCroisee
{
    public string Entete { get; set; }
    public System.Collections.Generic.List<CelluleCroisee> Cellules { get; set; } = new();
    public decimal Total { get; set; }
    public string TotalTexte => $"{Total:N2}";
}

// ── Tableau de bord exécutif (ventilations + série) ──────────
public class ComposanteRow
{
    public string Nom { get; set; }
    public decimal Montant { get; set; }
    public string MontantTexte => $"{Montant:N2}";
    public double Pourcent { get; set; }
    public string PourcentTexte => $"{Pourcent:N1} %";
    public double BarWidth { get; set; }
}

public class VentilationRow
{
    public string Libelle { get; set; }
    public System.Collections.Generic.List<ComposanteRow> Postes { get; set; } = new();
    public decimal Total { get; set; }
    public string TotalTexte => $"{Total:N2}";
}

public class PointSerieRow
{
    public string Label { get; set; }
    public decimal Valeur { get; set; }
    public string ValeurTexte => $"{Valeur:N2}";
    public double BarWidth { get; set; }
}

public class OptionFournisseur
{
    /// <summary>
    /// Id is nullable, so an entry without an Id can share the list with real suppliers.
    /// </summary>
    public System.Guid? Id { get; set; }
    public string Nom { get; set; }
    public override string ToString() => Nom;
}
