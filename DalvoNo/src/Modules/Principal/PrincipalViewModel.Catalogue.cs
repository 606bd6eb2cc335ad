using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using DalvoNo.Core.Base;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Principal;

public partial class PrincipalViewModel
{
    /// <summary>Un écran ou une action que l'on peut ouvrir depuis la barre latérale ou la recherche.</summary>
    public sealed class CommandSearchItem
    {
        /// <summary>Clé stable de l'entrée (nom de l'écran), utilisée par les actions rapides et les vues fréquentes.</summary>
        public string Key { get; init; } = string.Empty;
        public string? Caption { get; init; }
        /// <summary>Section de la barre latérale (Produits, Stock, Sorties...).</summary>
        public string? Group { get; init; }
        public string? Icon1Path { get; init; }
        public AppCommand? Command { get; init; }
        public string? Resource { get; init; }
        public string? Action { get; init; }
        /// <summary>Libellé et section en minuscules sans accents, pour la recherche.</summary>
        public string? SearchKey { get; init; }

        public override string ToString() => Caption ?? Key;
    }

    /// <summary>Actions rapides proposées tant que l'utilisateur n'en a pas choisi.</summary>
    public static string[] DefaultQuickActionKeys { get; } =
    [
        "JournalVentes", "Instances", "EntreeFournisseurJournal", "PrincipleProduits",
        "ClientsCredit", "JournalCaisses",
    ];

    /// <summary>Actions rapides du bandeau : celles choisies dans « Paramètres » (<c>QuickActionKeys</c>), les actions par défaut tant qu'aucune ne l'est.</summary>
    public ObservableCollection<CommandSearchItem> ActionsRapides { get; } = new();

    /// <summary>Relit les actions rapides des réglages : au démarrage et à chaque enregistrement des paramètres.</summary>
    public void ChargerActionsRapides()
    {
        // Même lecture que ParametresViewModel.LoadQuickActions : clés jointes par « || », clés inconnues ignorées.
        string[] cles = (SettingsService.Load().QuickActionKeys ?? string.Empty)
            .Split("||", StringSplitOptions.RemoveEmptyEntries);
        if (cles.Length == 0)
            cles = DefaultQuickActionKeys;
        ActionsRapides.Clear();
        foreach (var cle in cles)
            if (CommandCatalog.FirstOrDefault(c => c.Key == cle) is { } item)
                ActionsRapides.Add(item);
    }

    private static readonly Lazy<IReadOnlyList<CommandSearchItem>> _catalogue = new(ConstruireCatalogue);

    /// <summary>
    /// Toutes les entrées de la barre latérale : la commande statique <c>AppCommand</c> que
    /// chaque écran déclare, rangée sous la section de son module.
    /// </summary>
    public static IReadOnlyList<CommandSearchItem> CommandCatalog => _catalogue.Value;

    private static IReadOnlyList<CommandSearchItem> ConstruireCatalogue()
    {
        Type[] types;
        try { types = typeof(PrincipalViewModel).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).ToArray()!; }

        var items = new List<CommandSearchItem>();
        foreach (var type in types)
        {
            if (type.IsGenericTypeDefinition) continue;
            var propriete = type.GetProperty("AppCommand", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (propriete?.PropertyType != typeof(AppCommand)) continue;
            AppCommand? commande;
            try { commande = propriete.GetValue(null) as AppCommand; }
            catch (TargetInvocationException) { continue; }
            if (commande is null || string.IsNullOrWhiteSpace(commande.Caption)) continue;

            var groupe = Section(type.Namespace);
            items.Add(new CommandSearchItem
            {
                Key = Cle(type.Name),
                Caption = commande.Caption,
                Group = groupe,
                Icon1Path = commande.Icon1Path,
                Command = commande,
                Resource = commande.Resource,
                Action = commande.Action,
                SearchKey = Normaliser(commande.Caption + " " + groupe),
            });
        }
        return items.OrderBy(i => i.Group, StringComparer.CurrentCulture)
            .ThenBy(i => i.Caption, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>« JournalVentesViewModel » → « JournalVentes ».</summary>
    internal static string Cle(string nomType)
    {
        foreach (var suffixe in new[] { "ViewModel", "VIewModel", "View" })
            if (nomType.EndsWith(suffixe, StringComparison.Ordinal) && nomType.Length > suffixe.Length)
                return nomType[..^suffixe.Length];
        return nomType;
    }

    /// <summary>« DalvoNo.Modules.Stock.JournalAchats » → « Stock ».</summary>
    internal static string Section(string? espaceDeNoms)
    {
        const string prefixe = "DalvoNo.Modules.";
        if (espaceDeNoms is null || !espaceDeNoms.StartsWith(prefixe, StringComparison.Ordinal)) return "Autres";
        var reste = espaceDeNoms[prefixe.Length..];
        var point = reste.IndexOf('.');
        return point < 0 ? reste : reste[..point];
    }

    internal static string Normaliser(string texte)
    {
        var decompose = (texte ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decompose.Length);
        foreach (var c in decompose)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
