namespace DalvoNo.Modules.CHIFA;

/// <summary>Le code CNAS que CHIFA a retenu pour un médicament, et le libellé qui le nomme.</summary>
public static class CodeRetenuParChifa
{
    /// <summary>« NomCom Dosage Conditionnement », parties vides omises ; null si aucune.</summary>
    public static string? Libelle(string? nomCom, string? dosage, string? conditionnement)
    {
        var libelle = string.Join(" ", new[] { nomCom, dosage, conditionnement }
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return libelle.Length == 0 ? null : libelle;
    }

    /// <summary>
    /// Code de la ligne que l'ajout a fait apparaître dans la grille CHIFA (« code;prix;… ») au prix envoyé,
    /// quand CHIFA l'a retenue sous un autre code que <paramref name="codeEnvoye"/> ; null sinon.
    /// </summary>
    public static string? Determiner(IReadOnlyList<string> avant, IReadOnlyList<string>? apres, string codeEnvoye, decimal prix)
    {
        if (apres is null) return null;
        var restantes = avant.ToList();
        foreach (var ligne in apres)
        {
            if (restantes.Remove(ligne)) continue;
            var champs = ligne.Split(';');
            if (champs.Length > 1 && decimal.TryParse(champs[1], out var p) && p == prix)
            {
                var code = champs[0].Trim();
                return code.Length == 0 || code == codeEnvoye ? null : code;
            }
        }
        return null;
    }
}
