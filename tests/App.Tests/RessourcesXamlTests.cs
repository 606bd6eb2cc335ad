using System.Collections;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using DalvoNo.Modules.Statistiques.Analyse;

namespace App.Tests;

public class RessourcesXamlTests
{
    private const string Composant = "/DalvoNo;component/";

    /// <summary>
    /// Every XAML path the program's code hands to LoadComponent (AnalyseView.xaml.cs names
    /// /DalvoNo;component/modules/statistiques/analyse/analyseview.xaml) is a compiled view in the
    /// built assembly's DalvoNo.g.resources, so the tab opens.
    /// </summary>
    [Fact]
    public void Les_chemins_xaml_que_le_code_charge_sont_ceux_du_build()
    {
        var assemblage = typeof(AnalyseViewModel).Assembly;

        var ressources = new HashSet<string>(StringComparer.Ordinal);
        using (var flux = assemblage.GetManifestResourceStream("DalvoNo.g.resources")!)
        using (var lecteur = new ResourceReader(flux))
            foreach (DictionaryEntry entree in lecteur)
                ressources.Add((string)entree.Key);

        // The strings of the built code (the #US heap), read without loading its WPF types.
        var chemins = new List<string>();
        using (var pe = new PEReader(File.OpenRead(assemblage.Location)))
        {
            var meta = pe.GetMetadataReader();
            for (var h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = meta.GetNextHandle(h))
            {
                var texte = meta.GetUserString(h);
                if (texte.StartsWith(Composant, StringComparison.OrdinalIgnoreCase) && texte.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                    chemins.Add(texte);
            }
        }

        Assert.Contains(Composant + "modules/statistiques/analyse/analyseview.xaml", chemins);
        foreach (var chemin in chemins)
        {
            var baml = chemin[Composant.Length..^".xaml".Length].ToLowerInvariant() + ".baml";
            Assert.True(ressources.Contains(baml), $"{chemin} : {baml} absent de DalvoNo.g.resources");
        }
    }
}
