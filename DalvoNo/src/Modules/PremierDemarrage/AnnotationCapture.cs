using System;
using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// Une pastille numérotée posée sur une capture d'écran, avec une flèche vers l'élément annoté et
/// le texte d'explication. Toutes les coordonnées sont exprimées dans les pixels de l'image source
/// (l'image est affichée telle quelle, sans redimensionnement).
/// </summary>
/// <param name="Numero">Numéro affiché dans la pastille et repris en tête du texte.</param>
/// <param name="Texte">Explication pédagogique de l'élément.</param>
/// <param name="CibleX">Abscisse de l'élément annoté (centre de la pastille) dans l'image.</param>
/// <param name="CibleY">Ordonnée de l'élément annoté dans l'image.</param>
/// <param name="EtiquetteX">Abscisse du coin supérieur gauche du bloc de texte.</param>
/// <param name="EtiquetteY">Ordonnée du coin supérieur gauche du bloc de texte.</param>
/// <param name="Largeur">Largeur du bloc de texte en pixels.</param>
public sealed record AnnotationCapture(
    int Numero,
    string Texte,
    double CibleX,
    double CibleY,
    double EtiquetteX,
    double EtiquetteY,
    double Largeur = 420)
{
    /// <summary>Hauteur du bloc de texte en pixels.</summary>
    public double Hauteur => 54;

    /// <summary>Abscisse du bord droit du bloc de texte.</summary>
    public double EtiquetteDroite => EtiquetteX + Largeur;

    /// <summary>Ordonnée du bord inférieur du bloc de texte.</summary>
    public double EtiquetteBas => EtiquetteY + Hauteur;

    /// <summary>Rayon de la pastille numérotée.</summary>
    public static double RayonPastille => 22;

    /// <summary>Abscisse du coin supérieur gauche de la pastille.</summary>
    public double PastilleX => CibleX - RayonPastille;

    /// <summary>Ordonnée du coin supérieur gauche de la pastille.</summary>
    public double PastilleY => CibleY - RayonPastille;

    /// <summary>Diamètre de la pastille.</summary>
    public double PastilleTaille => RayonPastille * 2;

    /// <summary>Abscisse du point du bloc de texte d'où part la flèche.</summary>
    public double AncreX => CibleX < EtiquetteX
        ? EtiquetteX
        : CibleX > EtiquetteDroite
            ? EtiquetteDroite
            : EtiquetteX + Largeur / 2;

    /// <summary>Ordonnée du point du bloc de texte d'où part la flèche.</summary>
    public double AncreY => CibleY < EtiquetteY
        ? EtiquetteY
        : CibleY > EtiquetteBas
            ? EtiquetteBas
            : EtiquetteY + Hauteur / 2;

    /// <summary>Abscisse de la pointe de la flèche, au bord de la pastille.</summary>
    public double PointeX => CibleX - Cos * RayonPastille;

    /// <summary>Ordonnée de la pointe de la flèche, au bord de la pastille.</summary>
    public double PointeY => CibleY - Sin * RayonPastille;

    /// <summary>Triangle formant la tête de la flèche.</summary>
    public PointCollection Fleche
    {
        get
        {
            var pointe = new Point(PointeX, PointeY);
            // The head's base sits 26 px behind the tip. Its two corners lie 11 px either side
            // along the perpendicular (-Sin, Cos). For a horizontal arrow (Cos 1, Sin 0) the
            // corners are at baseY ±11.
            double baseX = PointeX - Cos * 26;
            double baseY = PointeY - Sin * 26;
            return new PointCollection
            {
                pointe,
                new Point(baseX - Sin * 11, baseY + Cos * 11),
                new Point(baseX + Sin * 11, baseY - Cos * 11)
            };
        }
    }

    /// <summary>
    /// The anchor takes the block edge nearest the target on each axis, or the centre when the
    /// target lies within that span. With EtiquetteX 100 and Largeur 420 the right edge is 520, so
    /// a CibleX of 600 gives AncreX 520 and Dx 80.
    /// </summary>
    private double Dx => CibleX - AncreX;

    private double Dy => CibleY - AncreY;

    /// <summary>
    /// The 0.001 floor keeps Cos and Sin finite when the anchor falls exactly on the target, for
    /// example a target at the very centre of the text block. In that case Dx and Dy are 0, both
    /// ratios become 0, and the arrow shrinks to a point at the target.
    /// </summary>
    private double Longueur => Math.Max(Math.Sqrt(Dx * Dx + Dy * Dy), 0.001);

    /// <summary>
    /// (Cos, Sin) is the unit vector from the anchor to the target. PointeX and PointeY step back
    /// 22 px along it so the tip touches the badge rim.
    /// </summary>
    private double Cos => Dx / Longueur;

    private double Sin => Dy / Longueur;
}
