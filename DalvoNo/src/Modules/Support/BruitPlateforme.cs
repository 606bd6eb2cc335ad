using System;
using System.IO;
using System.Windows;

namespace DalvoNo.Modules.Support
{
    /// <summary>
    /// Bruit de plateforme : exceptions qui ne sont pas de notre fait et qu'il
    /// est inutile de signaler au support.
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     WPF cherche l'assembly d'accessibilité de .NET Framework pour exposer
    ///     les éléments aux lecteurs d'écran, et ne la trouve pas sous .NET 8.
    ///   </description></item>
    ///   <item><description>
    ///     Une opération est demandée sur une fenêtre déjà en cours de
    ///     fermeture.
    /// </description></item>
    /// </list>
    /// </summary>
    public static class BruitPlateforme
    {
        /// <summary>
        /// Exception du bruit connu ? Pont d'accessibilité absent, ou appel
        /// effectué sur une fenêtre en cours de fermeture.
        /// </summary>
        public static bool EstIgnorable(Exception ex)
        {
            // Only these two known cases are filtered; every other exception is reported.
            return EstPontAccessibiliteAbsent(ex) || EstFermetureEnCours(ex);
        }

        /// <summary>
        /// Appel effectué sur une fenêtre WPF en cours de fermeture, rejeté par
        /// <c>VerifyNotClosing</c>.
        /// </summary>
        private static bool EstFermetureEnCours(Exception ex)
        {
            if (ex is not InvalidOperationException)
            {
                return false;
            }

            // Matched on the name of the method that threw, not on the message, which may be
            // localized.
            return ex.TargetSite?.Name == "VerifyNotClosing";
        }

        private static bool EstPontAccessibiliteAbsent(Exception ex)
        {
            if (ex is not FileNotFoundException fnf)
            {
                return false;
            }

            var file = fnf.FileName ?? string.Empty;
            // The FileName holds the assembly display name, as in "Accessibility, Version=…". The
            // message test covers a FileName that is null or differently formed.
            if (file.StartsWith("Accessibility,", StringComparison.Ordinal))
            {
                return true;
            }

            var message = fnf.Message ?? string.Empty;
            return message.Contains("'Accessibility,", StringComparison.Ordinal);
        }
    }
}
