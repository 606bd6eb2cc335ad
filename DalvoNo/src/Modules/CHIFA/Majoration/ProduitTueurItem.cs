using System.Linq;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// La vue d'un produit tueur : déjà rendue, pour que la recherche ne relise que du texte à
/// normaliser et jamais autre chose (prix, tarif, précédents).
/// </summary>
public sealed class ProduitTueurItem
{
    public ProduitTueur Tueur { get; }
    public string Nom { get; }
    /// <summary>Le code n'a pas de DCI : on retombe sur lui, jamais sur une ligne vide.</summary>
    public string Dci { get; }
    public bool AuPanier { get; }
    public bool IsLocal { get; }
    public bool SansTarifRef { get; }
    public bool AAlternative { get; }
    public string Prix { get; }
    public string Raison { get; }
    public string Stock { get; }
    public string? NoteLocal { get; }
    public string AucuneAlternative { get; }
    /// <summary>Alternatives rendues : le dépliage est instantané, pas de tri ni de format à chaque clic.</summary>
    public System.Collections.Generic.IReadOnlyList<AlternativeTueurItem> Alternatives { get; }
    /// <summary>Cible du filtre, normalisée une fois pour toutes.</summary>
    internal string Botte { get; }
    /// <summary>Ce que le dossier du patient laisse espérer : la raison s'affiche à côté du nom, avec une pastille.</summary>
    public TueurProbable? Probable { get; }
    public bool EstProbable => Probable != null;
    public string? ProbabiliteLibelle => Probable == null ? null : $"{Probable.Probabilite * 100d:0} % probable — {Probable.Raison}";

    public ProduitTueurItem(ProduitTueur tueur, TueurProbable? probable = null)
    {
        Tueur = tueur;
        Nom = tueur.Nom;
        // Example: without a DCI, "Code CNAS 123"; with one, "DCI · 123".
        Dci = string.IsNullOrWhiteSpace(tueur.Dci) ? "Code CNAS " + tueur.CodeCnas : tueur.Dci + " · " + tueur.CodeCnas;
        AuPanier = tueur.AuPanier;
        IsLocal = tueur.IsLocal;
        SansTarifRef = tueur.Raison == RaisonTueur.SansTarifRef;
        AAlternative = tueur.AAlternative;
        // Same rule as for the alternatives: a single price or a min–max range.
        Prix = tueur.PrixMin == tueur.PrixMax ? $"{tueur.PrixMax:N2} DA" : $"{tueur.PrixMin:N2} – {tueur.PrixMax:N2} DA";
        Raison = tueur.Raison == RaisonTueur.SansTarifRef
            ? "Aucun tarif de référence CNAS"
            : $"TR {tueur.TarifRef:N2} DA · +{tueur.Ecart:N2} DA au-dessus";
        Stock = $"{tueur.Qte:0.##} boîte(s) tueuse(s)" + (tueur.NbLots > 1 ? $" · {tueur.NbLots} lots" : string.Empty);
        // Only a local product gets a note; elsewhere it stays null so the view can hide it.
        NoteLocal = tueur.IsLocal
            ? "Produit local : il ferme le tarif de référence, mais garde la majoration produit local."
            : null;
        AucuneAlternative = "Aucune alternative en stock (même DCI, dosage et forme sous leur tarif de référence).";
        // Formatted once here so that expanding a row does no work.
        Alternatives = tueur.Alternatives.Select(a => new AlternativeTueurItem(a)).ToList();
        // The filter also matches the alternatives' names, so searching for a substitute finds the
        // killer it replaces.
        Botte = ProduitsTueursDialogViewModel.Normaliser(
            $"{tueur.Nom} {tueur.Dci} {tueur.CodeCnas} " + string.Join(" ", tueur.Alternatives.Select(a => a.Nom)));
        Probable = probable;
    }
}
