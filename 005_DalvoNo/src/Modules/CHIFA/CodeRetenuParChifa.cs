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
}
