using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalvoNo.Setup;

namespace DalvoNo.Infrastructure.Assistance;

/// <summary>
/// Assistance à distance du poste (écrit d'après ses appelants : AssistanceDistancePastille,
/// CollecteurSecuritePoste, AssistanceDistanceWatcher de l'agent). L'outil de prise en main et son
/// protocole ne sont pas dans l'arbre : l'état se lit dans %ProgramData%\DalvoNo\assistance, où
/// l'outil est déposé et où l'installation élevée (App.TryElevatedAssistance) marque son approbation.
/// </summary>
public static class AssistanceDistance
{
    public enum EtatPastille
    {
        /// <summary>Outil absent : rien à montrer.</summary>
        Absente,
        /// <summary>Outil présent, installation pas encore approuvée par un administrateur.</summary>
        AActiver,
        /// <summary>Installation approuvée : le support peut se connecter.</summary>
        Active,
    }

    static string Dossier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo", "assistance");

    static string FichierApprobation => Path.Combine(Dossier, "installation-approuvee");

    /// <summary>Vrai quand l'administrateur a approuvé l'installation de l'assistance sur ce poste.</summary>
    public static bool EstInstallationApprouvee() => File.Exists(FichierApprobation);

    /// <summary>Vrai sur un poste installé en mode client (config.json).</summary>
    public static bool EstPosteClient() => new SetupManager().GetInstallationMode() == InstallationMode.Client;

    /// <summary>Processus élevé (App --assistance) : marque l'installation approuvée. Faux en cas d'échec.</summary>
    internal static bool Approuver()
    {
        try
        {
            Directory.CreateDirectory(Dossier);
            File.WriteAllText(FichierApprobation, DateTime.Now.ToString("O"));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static EtatPastille LirePastille()
    {
        if (!Directory.Exists(Dossier)) return EtatPastille.Absente;
        return EstInstallationApprouvee() ? EtatPastille.Active : EtatPastille.AActiver;
    }

    /// <summary>
    /// Une passe : relit l'état du poste. Vrai quand l'invite d'activation est utile (outil présent,
    /// installation non approuvée).
    /// </summary>
    public static Task<bool> PasserAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(LirePastille() == EtatPastille.AActiver);
    }
}
