namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Gestes applicables à une tâche depuis le mobile. L'application mobile n'envoie que la demande,
/// l'écran ne fait pas foi pour l'autorisation. Les gestes employé
/// (prendre/cocher/point/bloquer/terminer/commenter) et les gestes réservés au titulaire
/// sont repris comme constantes.
/// </summary>
public static class TachesGestes
{
    /// <summary>
    /// These lowercase strings are the wire values sent in TacheGesteRequest.Geste, so renaming one
    /// breaks existing clients. EstGesteTitulaire compares them exactly and case-sensitively.
    /// </summary>
    public const string Prendre = "prendre";
    public const string Cocher = "cocher";
    public const string Point = "point";
    public const string Bloquer = "bloquer";
    public const string Terminer = "terminer";
    public const string Commenter = "commenter";
    /// <summary>
    /// Owner-only gestures start here. A new one must also be added to EstGesteTitulaire, or it is
    /// treated as a shared staff gesture.
    /// </summary>
    public const string Valider = "valider";
    public const string Refuser = "refuser";
    public const string Debloquer = "debloquer";
    public const string Rouvrir = "rouvrir";
    public const string Annuler = "annuler";
    public const string Relancer = "relancer";
    public const string Affecter = "affecter";
    public const string Reprogrammer = "reprogrammer";

    /// <summary>
    /// Vrai pour les gestes du périmètre titulaire ; faux pour les
    /// gestes partagés employé/titulaire (prendre, cocher, point, bloquer, terminer,
    /// commenter). Sert à l'écran pour décider quelle action ou bouton afficher.
    /// </summary>
    public static bool EstGesteTitulaire(string geste) => geste switch
    {
        Valider or Refuser or Rouvrir or Annuler
            or Debloquer or Relancer or Affecter or Reprogrammer => true,

        _ => false,
    };
}
