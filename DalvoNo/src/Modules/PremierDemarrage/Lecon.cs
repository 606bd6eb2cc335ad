using System;
using System.Collections.Generic;
using System.Windows;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// Une leçon de la formation interactive : un rappel directif de ce que le nouveau venu doit
/// connaître (les procédures détaillées vivent dans le manuel) et, lorsque le sujet le commande,
/// un bouton pour ouvrir l'écran concerné et l'essayer sous surveillance.
/// </summary>
/// <param name="Numero">Numéro affiché sur le tableau de bord (1, 2, 3…).</param>
/// <param name="Titre">Titre court de la leçon.</param>
/// <param name="Accroche">Premier paragraphe de liaison : de quoi s'agit-il ?</param>
/// <param name="Points">Points à retenir, présentés en liste.</param>
/// <param name="EcranId">Écran ouvert par le bouton, ou <c>null</c> pour une leçon sans écran.</param>
/// <param name="LibelleEcran">Libellé du bouton, sous la forme « Ouvrir « … » ».</param>
/// <param name="Vue">Vue visée dans la fenêtre d'entrée, ou <c>null</c> pour une leçon sans écran.</param>
/// <param name="Ressource">Ressource de <see cref="DemonstrationView"/> lancée par le bouton.</param>
/// <param name="Procedures">Chapitres du manuel où la procédure pas à pas est détaillée.</param>
/// <param name="Capture">Nom de fichier de la capture d'écran, ou <c>null</c> si la leçon n'en a pas.</param>
/// <param name="Annotations">Pastilles numérotées posées sur la capture, ou <c>null</c> s'il n'y en a pas.</param>
public sealed record Lecon(
    int Numero,
    string Titre,
    string Accroche,
    IReadOnlyList<string> Points,
    string? EcranId,
    string LibelleEcran,
    string? Vue,
    string Ressource,
    IReadOnlyList<string> Procedures,
    string? Capture = null,
    IReadOnlyList<AnnotationCapture>? Annotations = null)
{
    /// <summary>La forme sous laquelle <see cref="FormationRapide"/> écrit ses leçons.</summary>
    public Lecon(int numero, string titre, string accroche, string[] clics,
        string? settingsTabKey = null, string libelleEcran = "", string? vue = null, string ressource = "",
        string[]? helpCodes = null, string? illustrationPath = null,
        IReadOnlyList<AnnotationCapture>? annotations = null)
        : this(numero, titre, accroche, (IReadOnlyList<string>)clics, settingsTabKey, libelleEcran, vue, ressource,
            helpCodes ?? Array.Empty<string>(), illustrationPath, annotations)
    {
    }

    /// <summary>
    /// <c>true</c> quand la leçon vise une vue : le tableau de bord en fait alors un bouton,
    /// sinon il n'affiche rien.
    /// </summary>
    public bool OuvreUnEcran => !string.IsNullOrWhiteSpace(Vue);

    /// <summary>Libellé du bouton ouvrant l'écran, ou chaîne vide.</summary>
    public string LibelleBouton => OuvreUnEcran ? $"Ouvrir « {LibelleEcran} »" : string.Empty;

    /// <summary>
    /// URI pack de la capture, intégrée à l'assembly, ou <c>null</c> si la leçon n'en a pas.
    /// </summary>
    public string? CaptureUri => string.IsNullOrWhiteSpace(Capture)
        ? null
        : "pack://application:,,,/Ressources/Formation/" + Capture;

    /// <summary><c>true</c> quand la leçon embarque une capture d'écran.</summary>
    public bool ACapture => CaptureUri is not null;

    /// <summary>Pastilles à afficher sur la capture (vide si la leçon n'a pas d'annotations).</summary>
    public IReadOnlyList<AnnotationCapture> Fleches => Annotations ?? Array.Empty<AnnotationCapture>();

    /// <summary>Ligne de renvois vers le manuel, prête à afficher.</summary>
    public string Renvois => Procedures.Count > 0
        ? "Documentation : " + string.Join(" · ", Procedures)
        : string.Empty;
}
