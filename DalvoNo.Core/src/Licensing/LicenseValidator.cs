using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Windows;
using DalvoNo.Licensing;
using DalvoNo.Licensing.Services;

namespace DalvoNo.Core.Licensing;

internal sealed record RaisonActivation(string Titre, string Message, TonAlerte Ton,
    string? LienLibelle = null, string? LienUrl = null);

public static class LicenseValidator
{
    /// <summary>
    /// Public half only, used to check the licence signature. Replacing it rejects every licence
    /// signed with the matching private key.
    /// </summary>
    private const string LicensePublicKey = @"<RSAKeyValue><Modulus>2H2mpQ/Jr3KK9Evj+9D5jlZ09+VEZRhENc0XdNmiwJIyswvjsYz1IQaOTvH1rIXatriS5UR0W7riz1jJ1l2PIzr43tPMdX7qdckOfqqd07B8KGmYbNKMPCwZzYhIwowEw/CsCeWx/YsBF6mqieDCZz28uHmztjJbxSQO6MW70k+NSFsRmLDFgwVFhGwP9oc66mMHhcobps+94IAgubUThB30YazBkN7VZtE/qxAOPeCm6+98ZGahkPpIPHiC/3Zbj1rJmywJ70k7T19RQjLWSix9d1JPKUGAv/yotgpshVJjl9ufFMf4KClMzIDHqULznGHUedV9GEqFaht8hAdZdQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Only a Valid verdict is ever read back. Any other status is recomputed on the next call.
    /// </summary>
    private static LicenseValidationResult? licenseValidationResult = null;
    /// <summary>
    /// One validation at a time. SemaphoreSlim is not reentrant, so nothing holding it may call
    /// another method that waits on it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task ValidateLicense()
    {
        // La fenêtre d'activation permet de revalider sur place : l'application continue sans
        // être relancée. L'arrêt n'intervient que si elle est fermée sans licence valide.
        if (!await ValiderAvecActivationAsync())
        {
            // Exit code 0 even though the licence was refused.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Valide la licence ; en cas d'échec, demande un code d'activation dans la fenêtre
    /// d'activation, puis revalide tant que celle-ci signale qu'une licence a été écrite.
    /// Une horloge système reculée arrête la validation avec un message.
    /// </summary>
    /// <returns>
    /// <c>true</c> si la licence est valide à la fin (d'emblée ou après la saisie d'un code).
    /// Faux signifie fenêtre fermée sans licence valide — l'application doit alors s'arrêter.
    /// </returns>
    internal static async Task<bool> ValiderAvecActivationAsync()
    {
        // Fast path without the gate. It is repeated inside the gate because another caller may
        // have validated meanwhile.
        if (licenseValidationResult is { Status: ValidationStatus.Valid })
        {
            return true;
        }

        await Gate.WaitAsync();
        try
        {
            if (licenseValidationResult is { Status: ValidationStatus.Valid })
            {
                return true;
            }

            // Built once per call. The same machine id is shown on every pass of the activation
            // loop.
            var empreinte = new EmpreintePosteProvider();
            var licenseManager = new LicenseManager(empreinte, new NtpTimeService(), new FileSecureTimestampManager());
            var licensePath = ResoudreCheminLicence();
            // An empty hash means the hardware id could not be read. Every refusal then reports an
            // unreadable id instead of the status.
            var machineId = HardwareIdHelper.GetHashedString(empreinte.GetHardwareId());

            // Loops as long as the activation window reports a written licence. It leaves only on
            // Valid, clock tampering or the window closing without a licence.
            while (true)
            {
                var resultat = await licenseManager.ValidateLicenseAsync(licensePath, LicensePublicKey);
                if (resultat.Status == ValidationStatus.Valid)
                {
                    // Cached before publishing, so a Chargees handler that calls back in sees a
                    // Valid verdict.
                    licenseValidationResult = resultat;
                    // A Valid result without data still returns true but publishes nothing.
                    // EstChargee then stays false.
                    if (resultat.LicenseData is { } donnees)
                    {
                        LicenceFeatures.Publier(donnees);
                    }

                    return true;
                }

                // A rolled-back clock offers no activation window. The only way out is correcting
                // the clock and restarting.
                if (resultat.Status == ValidationStatus.ClockTampered)
                {
                    MessageBox.Show(
                        "L'horloge du système semble avoir été reculée. Corrigez la date et l'heure puis relancez DalvoNo.",
                        "DalvoNo — Licence",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                // The unreadable id takes priority over the status. No activation can work without
                // an id.
                var raison = machineId.Length == 0
                    ? EmpreinteIllisible()
                    : DecrireInvalidite(resultat.Status, licensePath);

                // False means the window was closed without writing a licence.
                if (!AfficherActivation(machineId, licensePath, raison))
                {
                    return false;
                }
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Revalidation forcée : jette le verdict mémorisé puis revalide comme au démarrage,
    /// fenêtre d'activation comprise en absence de licence valide.
    /// </summary>
    internal static async Task<bool> ReactiverAsync()
    {
        // The cache is cleared under the gate. The gate is released before validating because
        // ValiderAvecActivationAsync takes it again.
        await Gate.WaitAsync();
        try
        {
            licenseValidationResult = null;
        }
        finally
        {
            Gate.Release();
        }

        return await ValiderAvecActivationAsync();
    }

    /// <summary>
    /// Revalidation qui ne peut jamais ouvrir quoi que ce soit ni jeter d'exception visible.
    /// Pour l'appelant de fond qui doit seulement savoir si la licence est encore bonne, et
    /// republier les features via <see cref="LicenceFeatures.Publier"/> en cas de succès.
    /// </summary>
    internal static async Task<bool> RevaliderSansUiAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var resultat = await new LicenseManager(new EmpreintePosteProvider(), new NtpTimeService(), new FileSecureTimestampManager()).ValidateLicenseAsync(ResoudreCheminLicence(), LicensePublicKey);
            // Unlike the interactive path, Valid without data counts as a failure here.
            if (resultat.Status != ValidationStatus.Valid || resultat.LicenseData is not { } donnees)
            {
                return false;
            }

            licenseValidationResult = resultat;
            LicenceFeatures.Publier(donnees);
            return true;
        }
        catch
        {
            // Any exception, including one from Publier handlers, gives false and leaves the
            // cached verdict untouched.
            return false;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Chemin du <c>license.xml</c> : celui du dossier de l'application
    /// (<see cref="AppContext.BaseDirectory"/>) s'il existe, sinon celui du dossier courant
    /// s'il existe, sinon le chemin du dossier de l'application.
    /// </summary>
    private static string ResoudreCheminLicence()
    {
        // The application folder comes first, so a stray file in the working directory never
        // overrides an installed licence.
        var principal = Path.Combine(AppContext.BaseDirectory, "license.xml");
        if (File.Exists(principal))
        {
            return principal;
        }

        // Repli : fichier présent dans le dossier courant.
        if (File.Exists("license.xml"))
        {
            return Path.GetFullPath("license.xml");
        }

        // When neither file exists, the application-folder path is returned. The validator then
        // reports the missing file itself.
        return principal;
    }

    /// <summary>
    /// Identifiant du poste illisible : le serveur WMI ne répond pas ou le disque système ne déclare
    /// aucun numéro de série. Testé avant toute autre raison d'invalidité.
    /// </summary>
    private static RaisonActivation EmpreinteIllisible() => new(
        "Identifiant de ce poste illisible",
        "Windows ne publie ici aucun identifiant matériel exploitable — service WMI hors " +
        "service, ou disque qui ne déclare pas de numéro de série. L'activation ne peut pas " +
        "aboutir tant que ce point n'est pas réglé : signalez-le au support SoldaVo.",
        TonAlerte.Erreur);

    private static RaisonActivation DecrireInvalidite(ValidationStatus status, string licensePath)
        => status switch
        {
            ValidationStatus.FileNotFound => new RaisonActivation(
                "Ce poste n'est pas encore activé",
                "Connectez-vous avec votre compte DalvoNo pour activer ce poste. S'il s'agit de votre première installation, l'essai gratuit de 30 jours démarre automatiquement.",
                TonAlerte.Info),

            ValidationStatus.Expired => DecrireExpiration(licensePath),

            ValidationStatus.MachineMismatch => new RaisonActivation(
                "Licence émise pour un autre poste",
                "Le fichier de licence présent ici appartient à une autre machine — c'est ce qui " +
                "arrive après un changement de matériel ou une copie du dossier d'installation. " +
                "Connectez-vous pour émettre la licence de CE poste.",
                TonAlerte.Avertissement),

            ValidationStatus.InvalidSignature => new RaisonActivation(
                "Fichier de licence altéré",
                "La signature de license.xml ne correspond plus à son contenu. Connectez-vous " +
                "pour régénérer une licence saine pour ce poste.",
                TonAlerte.Erreur),

            ValidationStatus.TimeCheckFailed => new RaisonActivation(
                "Impossible de vérifier la date",
                "Ni le serveur de temps ni l'horloge de ce poste n'ont pu être confirmés. " +
                "Vérifiez la connexion internet et la date du système, puis réactivez ce poste.",
                TonAlerte.Avertissement),

            _ => new RaisonActivation(
                "Licence invalide",
                "Le fichier de licence de ce poste est illisible. Connectez-vous pour le régénérer.",
                TonAlerte.Erreur)
        };

    /// <summary>
    /// Expiration, formulée selon ce que le XML dit du poste : en essai, l'essai est terminé —
    /// avec un lien vers les formules et tarifs ; en abonnement, il a pris fin.
    /// </summary>
    private static RaisonActivation DecrireExpiration(string licensePath)
    {
        var donnees = LireLicencePourDiagnostic(licensePath);
        // Shown in local time as dd/MM/yyyy. Unreadable data gives a message without a date.
        var dateTexte = donnees is not null ? donnees.ExpirationDate.ToLocalTime().ToString("dd/MM/yyyy") : null;
        var aLaDate = dateTexte is not null;
        var date = dateTexte ?? string.Empty;

        // Anything other than a readable Trial licence, including unreadable data, gets the
        // subscription wording.
        if (donnees is { LicenseType: LicenseType.Trial })
        {
            return new RaisonActivation(
                "Votre période d'évaluation est terminée",
                "L'essai gratuit de DalvoNo s'est achevé" + (aLaDate ? $" le {date}" : "") + ". " +
                "Ce poste ne peut plus être ouvert tant qu'une formule n'a pas été souscrite — " +
                "mais rien n'est perdu : toutes vos données restent en place et réapparaissent " +
                "dès la réactivation. Choisissez une formule sur editeur-logiciel.example, puis connectez-vous ci-dessous.",
                TonAlerte.Erreur,
                "Voir les formules et tarifs",
                "https://editeur-logiciel.example/Tarifs");
        }

        return new RaisonActivation(
            "L'abonnement de ce poste a expiré",
            "La licence de ce poste a pris fin" + (aLaDate ? $" le {date}" : "") + ". " +
            "Renouvelez l'abonnement sur editeur-logiciel.example, puis connectez-vous ci-dessous pour " +
            "réactiver le poste. Vos données restent intactes.",
            TonAlerte.Avertissement,
            "Renouveler mon abonnement",
            "https://editeur-logiciel.example/Tarifs");
    }

    /// <summary>
    /// Relecture du XML pour le seul diagnostic. Illisible ⇒ nul, et la raison d'expiration
    /// retombe sur sa version sans date.
    /// </summary>
    private static LicenseData? LireLicencePourDiagnostic(string licensePath)
    {
        try
        {
            using var stream = new FileStream(licensePath, FileMode.Open, FileAccess.Read);
            // Deserialized without checking the signature. The result only shapes the message text
            // and is never trusted for the verdict.
            var signe = (SignedLicense?)new XmlSerializer(typeof(SignedLicense)).Deserialize(stream);
            return signe?.GetLicenseData();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Affiche la fenêtre d'activation, marshallée sur le fil de l'application.
    ///
    /// Retourne <c>LicenceEcrite</c> : vrai si une licence a été écrite et qu'il faut revalider.
    ///
    /// Sans application (hôte absent), simple boîte de message et retour faux.
    /// </summary>
    private static bool AfficherActivation(string machineId, string licensePath, RaisonActivation raison)
    {
        var app = Application.Current;
        if (app is null)
        {
            // Without a WPF application, no activation is possible, so the loop ends with false.
            MessageBox.Show("Licence invalide. Machine Id : " + machineId);
            return false;
        }

        // Invoke blocks the calling thread until the modal dialog closes.
        return app.Dispatcher.Invoke(() =>
        {
            var fenetre = new ActivationWindow(machineId, licensePath, raison);

            // Le propriétaire n'est posé que si la MainWindow existe et est chargée.
            if (app.MainWindow is Window appel
                && appel.IsLoaded
                && !ReferenceEquals(appel, fenetre))
            {
                try
                {
                    // WPF can still refuse the owner, for example if it was already closed. The
                    // dialog then opens without an owner.
                    fenetre.Owner = appel;
                }
                catch (InvalidOperationException)
                {
                    // Propriétaire refusé — affichage sans propriétaire.
                }
            }

            fenetre.ShowDialog();
            // Read after ShowDialog returns, so it reflects what happened in the window.
            return fenetre.LicenceEcrite;
        });
    }
}
