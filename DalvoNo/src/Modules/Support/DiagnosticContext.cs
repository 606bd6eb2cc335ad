using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;

namespace DalvoNo.Modules.Support
{
    /// <summary>
    /// Contexte de diagnostic joint aux signalements envoyés au support : écran,
    /// dernière action, utilisateur et poste.
    /// </summary>
    public static class DiagnosticContext
    {
        /// <summary>
        /// Volatile because these fields are written from UI code and read by the crash reporter on
        /// any thread.
        /// </summary>
        public static volatile string? CurrentScreen;
        public static volatile string? LastAction;

        public static volatile string? CurrentUser;
        public static volatile bool IsAdminSession;
        public static volatile string? InstallMode;

        /// <summary>
        /// Nom du poste imposé : il prime sur le PosteSet.
        /// </summary>
        public static volatile string? PosteName;

        public static void SetScreen(string screen)
        {
            CurrentScreen = screen;
        }

        public static void SetAction(string action)
        {
            LastAction = action;
        }

        public static void SetUser(string? user, bool isAdmin)
        {
            CurrentUser = user;
            IsAdminSession = isAdmin;
        }

        public static Dictionary<string, string> Snapshot()
        {
            var d = new Dictionary<string, string>();

            // Each key is filled separately: a getter that throws leaves out only its own key, and
            // null becomes an empty string.
            void Put(string k, Func<string?> v)
            {
                try
                {
                    d[k] = v() ?? "";
                }
                catch
                {
                    // Informatif uniquement : le diagnostic ne doit jamais bloquer la transmission.
                }
            }

            Put("app_version", () => App.GetDisplayVersion());
            Put("machine_name", () => Environment.MachineName);
            Put("os", () => RuntimeInformation.OSDescription);
            Put("poste_serial", () => DalvoNo.Core.Utils.Helpers.NumeroSerieDisque);
            Put("poste_name", ResolvePosteName);
            Put("install_mode", () => InstallMode);
            // An empty user is recorded as "Admin".
            Put("user", () => string.IsNullOrWhiteSpace(CurrentUser) ? "Admin" : CurrentUser);
            Put("is_admin_session", () => IsAdminSession.ToString());
            Put("current_screen", ResolveActiveScreen);
            Put("last_action", () => LastAction);
            // Local time, with no time zone.
            Put("captured_at", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            return d;
        }

        /// <summary>
        /// Écran courant, tel que lu au moment de l'appel.
        /// </summary>
        public static string EcranCourant => ResolveActiveScreen();

        public static string NomPoste => ResolvePosteName();

        /// <summary>
        /// Nom imposé, sinon nom de caisse du poste, sinon nom du PC.
        /// </summary>
        private static string ResolvePosteName()
        {
            // The forced name wins; otherwise the register name, then the PC name, trimmed.
            // Returns an empty string when none is set.
            if (!string.IsNullOrWhiteSpace(PosteName))
            {
                return PosteName;
            }

            var p = PosteContext.Poste;
            var nom = !string.IsNullOrWhiteSpace(p?.NomCaisse) ? p?.NomCaisse : p?.NomPC;
            return string.IsNullOrWhiteSpace(nom) ? "" : nom!.Trim();
        }

        /// <summary>
        /// Libellé lisible du bouton ou du menu qui a déclenché l'action.
        /// </summary>
        public static string LibelleDuGeste(object? source)
        {
            try
            {
                var element = source as FrameworkElement;

                // Le libellé, pas le Name : le Name est une convention de code
                // (BtnOuvrirAssist) illisible dans le dossier. Le contenu du bouton
                // dit ce que la collaboratrice a touché.
                var libelle = element is ContentControl c && c.Content is string texte
                    ? texte
                    : element is HeaderedItemsControl h && h.Header is string entete
                        ? entete
                        : element?.ToolTip as string;

                // Order of precedence: text content, then menu header, then string tooltip, then
                // Name, then type name.
                var nom = string.IsNullOrWhiteSpace(libelle) ? element?.Name : libelle;

                if (string.IsNullOrWhiteSpace(nom))
                {
                    nom = source?.GetType().Name;
                }

                // Les soulignés des touches d'accès ne disent rien du geste.
                nom = (nom ?? "").Replace("_", "").Trim();
                // Capped at 80 characters.
                return nom.Length > 80 ? nom[..80] : nom;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Écran déclaré s'il y en a un, sinon titre de l'onglet
        /// (<c>IViewModelHeader.Title</c>) de la vue active dans la zone
        /// principale du shell.
        /// </summary>
        private static string ResolveActiveScreen()
        {
            // A declared screen takes priority over the active tab.
            if (!string.IsNullOrWhiteSpace(CurrentScreen))
            {
                return CurrentScreen!;
            }

            try
            {
                var regionManager = DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager;
                var regions = regionManager?.Regions;

                // Returns an empty string when the region manager is not ready or the region is
                // not registered.
                if (regions == null || !regions.ContainsRegionWithName("TabRegion"))
                {
                    return "";
                }

                // Un seul element est censé être actif dans la région ; une collection permet malgré tout de tolérer un multi-affichage futur en ne retenant que la première vue WPF exploitable.
                foreach (var view in regions["TabRegion"].ActiveViews)
                {
                    // Views without a FrameworkElement whose DataContext is an IViewModelHeader
                    // are skipped; the first match wins.
                    if (view is not System.Windows.FrameworkElement fe || fe.DataContext is not DalvoNo.Core.Abstractions.IViewModelHeader header)
                    {
                        continue;
                    }

                    return header.Title;
                }
            }
            catch
            {
                // Lecture passive du contexte : la moindre exception doit tomber dans le silence, jamais remonter jusqu'à l'erreur elle-même.
            }

            return "";
        }
    }
}
