namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Maintient l’échéance saisie dans l’onglet en phase avec la date de facture,
/// tant que le responsable ne l’a pas réécrite à la main.
/// </summary>
public sealed class EcheanceAutomatique
{
    /// <summary>
    /// Null means no value has been proposed yet, so any existing due date that is present counts
    /// as a manual entry.
    /// </summary>
    private DateTime? _derniereValeurAuto;

    /// <summary>
    /// À appeler quand l’écran est réinitialisé pour une nouvelle entrée :
    /// la valeur précédente ne doit pas être prise pour une saisie du responsable.
    /// </summary>
    public void Reinitialiser() => _derniereValeurAuto = null;

    /// <summary>
    /// Valeur à écrire dans l’échéance suite à un changement de date de facture.
    /// Retourne <c>null</c> lorsqu’il faut laisser l’échéance telle quelle :
    /// délai à zéro, ou saisie manuelle du responsable.
    /// </summary>
    public DateTime? Proposer(DateTime? echeanceActuelle, DateTime dateFacture, int delaiJours)
    {
        // Une échéance différente de la dernière valeur auto-calculée : le
        // responsable l’a réécrite à la main — on ne touche plus à rien.
        if (echeanceActuelle.HasValue && echeanceActuelle != _derniereValeurAuto)
        {
            return null;
        }

        var propose = EcheanceFournisseurCalculator.Calculer(dateFacture, delaiJours);
        // A zero or negative delay proposes nothing. The remembered value is then kept, so a later
        // non-zero delay can still overwrite the last automatic value.
        if (propose is null)
        {
            return null;
        }

        // The proposal is remembered so that the next call can recognise it as automatic rather
        // than manual.
        _derniereValeurAuto = propose;
        return propose;
    }
}
