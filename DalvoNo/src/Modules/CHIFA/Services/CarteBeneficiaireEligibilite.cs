namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Vignette d'un bénéficiaire dans la carte vitale : identifiant/droits + état de la règle des
/// 3 ordonnances (facturable ou non).
/// Propriétés typées (pas d'indexation de tuple) pour le binding du tiroir.
/// </summary>
public class CarteBeneficiaireEligibilite
{
    public string? Rang { get; set; }
    public string? NomComplet { get; set; }
    /// <summary>
    /// True for the insured person, as opposed to a dependant, within the same card.
    /// </summary>
    public bool IsAssure { get; set; }

    /// <summary>Droits à afficher : DROITS de SP_INFO_ASSURE_NEW (chaîne, ex "0000-99-99") — MAJ_DATE
    /// = date du dernier mouvement, pas la fin de droits, et non NULL (faux MIGREE à la carte vitale).</summary>
    public string? FinDroitsText { get; set; }

    /// <summary>Droits expirés.</summary>
    public bool DroitsExpires { get; set; }

    /// <summary>
    /// This is shown as given. The class applies no rule to it.
    /// </summary>
    public string? Regime { get; set; }

    /// <summary>Droits illimités : "99-99" ou fin de droits 9999 (EDIT_1458).</summary>
    public bool Illimite { get; set; }

    /// <summary>Ordonnances consommées dans la fenêtre (≤ seuil).</summary>
    public int NbOrdonnances { get; set; }

    /// <summary>Seuil de la règle des 3 ordonnances pour la famille.</summary>
    public int Seuil { get; set; }

    /// <summary>True tant que le bénéficiaire n'a pas consommé le seuil de sa famille.</summary>
    public bool PeutFacturer { get; set; }

    /// <summary>État lisible (ex "2/3 — peut facturer", "3/3 — seuil atteint").</summary>
    public string? Etat { get; set; }

    /// <summary>Date de la dernière ordonnance dans la fenêtre (ISO).</summary>
    public string? DerniereOrdonnance { get; set; }
}
