namespace DalvoNo.Modules.Core.Behaviors;

/// <summary>Thème de l'interface ; son nom désigne le dictionnaire Ressources/Themes/Tokens.{nom}.xaml.</summary>
public enum AppTheme
{
    Light,
    Dark,
}
