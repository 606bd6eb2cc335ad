using System.Windows;

// Les styles par défaut des contrôles (DefaultStyleKey) sont dans Themes/Generic.xaml de cet assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// Le moteur de masque (internal) est testé sans fenêtre.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CoreUI.Tests")]
