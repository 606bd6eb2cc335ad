using System.Windows.Media;

namespace DalvoNo.Ressources.Controls;

/// <summary>Fond, bordure et texte d'un <see cref="Badge"/> pour chaque <see cref="BadgeVariant"/> : teinte pâle, bordure moyenne, texte foncé.</summary>
public static class BadgePalette
{
    public readonly record struct BadgeColors(Brush Background, Brush Border, Brush Foreground);

    private static readonly Dictionary<BadgeVariant, BadgeColors> _couleurs = new()
    {
        [BadgeVariant.Gray] = Creer("#F3F4F6", "#D1D5DB", "#374151"),
        [BadgeVariant.Green] = Creer("#DCFCE7", "#86EFAC", "#166534"),
        [BadgeVariant.Blue] = Creer("#DBEAFE", "#93C5FD", "#1E40AF"),
        [BadgeVariant.Orange] = Creer("#FFEDD5", "#FDBA74", "#9A3412"),
        [BadgeVariant.Red] = Creer("#FEE2E2", "#FCA5A5", "#991B1B"),
        [BadgeVariant.Yellow] = Creer("#FEF9C3", "#FDE047", "#854D0E"),
    };

    public static BadgeColors Resolve(BadgeVariant variant)
        => _couleurs.TryGetValue(variant, out var c) ? c : _couleurs[BadgeVariant.Gray];

    private static BadgeColors Creer(string fond, string bordure, string texte)
        => new(Pinceau(fond), Pinceau(bordure), Pinceau(texte));

    private static Brush Pinceau(string hex)
    {
        var pinceau = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        pinceau.Freeze();
        return pinceau;
    }
}
