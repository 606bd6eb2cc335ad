using System.Text;
using GarreDex.Core;

namespace DalvoNo.Modules.CHIFA.Services;

public enum ResultatSignatureChifa
{
    Inconnu,
    Reussie,
    Echouee,
}

/// <summary>
/// CHIFA Officine signale la fin des contrôles de B1 par une boîte de dialogue. Le texte
/// utile n’est pas toujours le premier texte visible : il peut être porté par un label de
/// contrôle. Cette classe assemble donc le texte des contrôles enfants (hors boutons), puis
/// le normalise et le classe.
/// </summary>
public static class SignatureFactureChifa
{
    /// <summary>Titre de la boîte de fin de signature/B1.</summary>
    public const string TitreDialogue = "Signature Facture";

    /// <summary>Classement local sans mémoriser le texte brut de la boîte.</summary>
    public static ResultatSignatureChifa Classer(string? message)
    {
        string t = Normaliser(message);
        // Empty or blank text stays Inconnu, never Reussie.
        if (t.Length == 0) return ResultatSignatureChifa.Inconnu;
        // The words are uppercase without accents because Normaliser turns "échoué" into "ECHOUE".
        string[] echec = { "ECHEC", "ECHOUE", "ERREUR", "IMPOSSIBLE", "NON SIGNE", "REFUS", "INVALIDE" };
        // Any text with none of these words counts as success, so an unexpected wording is classed
        // Reussie.
        return echec.Any(t.Contains) ? ResultatSignatureChifa.Echouee : ResultatSignatureChifa.Reussie;
    }

    /// <summary>Lit le message de la boîte de fin de contrôle.</summary>
    public static async Task<(ResultatSignatureChifa Resultat, string Message)> LireAsync()
    {
        // Eight attempts 75 ms apart give the dialog about 600 ms to show readable text.
        for (int i = 0; i < 8; i++)
        {
            string texte = LireMessage();
            if (!string.IsNullOrWhiteSpace(texte))
                return (Classer(texte), texte.Trim());
            await Task.Delay(75);
        }
        return (ResultatSignatureChifa.Inconnu, string.Empty);
    }

    /// <summary>Attend la fermeture de la boîte de rapport, dans la limite du délai donné.</summary>
    public static async Task AttendreFermetureAsync(TimeSpan delaiMax)
    {
        DateTime limite = DateTime.UtcNow + delaiMax;
        while (DateTime.UtcNow < limite)
        {
            nint fenetre;
            // If the window lookup throws, waiting stops rather than looping until the deadline.
            try { fenetre = User32.FindWindowByCaption(IntPtr.Zero, TitreDialogue); }
            catch { break; }
            // A missing window means the dialog has closed, or was never open.
            if (fenetre == IntPtr.Zero) return;
            await Task.Delay(200);
        }
    }

    private static string LireMessage()
    {
        try
        {
            nint fenetre = User32.FindWindowByCaption(IntPtr.Zero, TitreDialogue);
            if (fenetre == IntPtr.Zero) return string.Empty;
            // Button captions such as "OK" are excluded so they cannot enter the classified text.
            var parties = User32.GetChildWindows(fenetre)
                .Where(h => h != IntPtr.Zero && User32.GetWindowClassName(h) != "Button")
                .Select(ControlFenetre.GetText)
                .Where(t => !string.IsNullOrWhiteSpace(t));
            return string.Join(" ", parties);
        }
        catch { return string.Empty; }
    }

    private static string Normaliser(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return string.Empty;
        var sb = new StringBuilder(texte.Length);
        // FormD splits accented letters into base letter plus combining mark; dropping
        // NonSpacingMark removes the accents.
        foreach (char c in texte.Normalize(NormalizationForm.FormD))
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString().Trim();
    }
}
