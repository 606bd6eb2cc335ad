using Prism.Commands;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarreDex.Core;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// Logique d'interaction pour PosologieView.xaml
    /// </summary>
    public partial class PosologieView : Window
    {
        private readonly bool _dureeFixe;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool IsWindow(nint hWnd);

        public PosologieView(int initialDuration, bool durationFixed, string? produitNom = null, string? formeParDefaut = null)
        {
            _dureeFixe = durationFixed;

            // On identifie la fenêtre CHIFA
            nint hwndChifa;
            // Any failure reading the host handle falls back to a standalone window rather than
            // aborting the dialog.
            try { hwndChifa = ChifaContext.app?.MainWindowHandle ?? nint.Zero; }
            catch { hwndChifa = nint.Zero; }

            // IsWindow guards against a stale handle left by a closed host window.
            if (hwndChifa != nint.Zero && IsWindow(hwndChifa))
            {
                // 1. Owner en premier
                nint hwndLibre = new System.Windows.Interop.WindowInteropHelper(this) { Owner = hwndChifa }.EnsureHandle();

                // 2. SetParent ensuite (rendu dans l'espace visuel CHIFA)
                User32.SetParent(hwndLibre, hwndChifa);
            }

            // Owner and parent are set before InitializeComponent, so the native handle exists
            // before any control is built.
            InitializeComponent();

            TxtDuration.NumberValue = initialDuration;
            TxtDose.NumberValue = 1;
            TxtFreq.NumberValue = 1;

            if (!string.IsNullOrWhiteSpace(produitNom))
            {
                TxtProduit.Text = produitNom;
                TxtProduit.Visibility = Visibility.Visible;
            }

            // A local copy keeps IndexOf and the combo bound to one snapshot of the cache.
            var formesLocales = FormesPosologieCache.Formes.ToList();
            ComboUnit.ItemsSource = formesLocales;

            // Forme pré-sélectionnée : la plus employée pour ce médicament ; repli sur le comprimé.
            int indexForme = string.IsNullOrEmpty(formeParDefaut) ? -1 : formesLocales.IndexOf(formeParDefaut);
            if (indexForme < 0)
                indexForme = formesLocales.IndexOf("Comprimé(s)");
            // If neither the given form nor the tablet form is in the list, the first entry is
            // selected; an empty list leaves index 0 to the combo.
            ComboUnit.SelectedIndex = indexForme >= 0 ? indexForme : 0;

            if (durationFixed)
            {
                DureePanel.Visibility = Visibility.Collapsed;
                // Le focus suit l'activation de la fenêtre : le champ Durée est masqué ici,
                // on donne le focus au champ Dose une fois la fenêtre réellement affichée.
                Activated += (s, e) => TxtDose.Focus();
            }
            else
            {
                Activated += (s, e) => TxtDuration.Focus();
            }
        }

        private void Champ_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter moves focus; all other keys reach the control untouched.
            if (e.Key != Key.Enter) return;
            // Entrée ouvre/ferme un ComboBox déroulé : on n'interfère pas, la liste reste navigable au clavier.
            if (sender is ComboBox combo && combo.IsDropDownOpen) return;

            e.Handled = true;
            // Enter walks the fields in screen order and validates from the last one, so a hidden
            // duration field is never reached from Dose.
            if (sender == TxtDuration) TxtDose.Focus();
            else if (sender == TxtDose) ComboUnit.Focus();
            else if (sender == ComboUnit) TxtFreq.Focus();
            else if (sender == TxtFreq) ComboCycle.Focus();
            else ValidateAndClose();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => ValidateAndClose();

        /// <summary>
        /// Valide chaque champ avant de construire le résultat : une valeur hors plage
        /// ne doit jamais atteindre le résultat.
        /// </summary>
        private void ValidateAndClose()
        {
            // A fixed duration is skipped because its panel is hidden and its value came from the
            // caller.
            if (!_dureeFixe && !ChampValide(TxtDuration, 1, 365, "Durée entre 1 et 365 jours"))
                return;
            if (!ChampValide(TxtDose, 0.01m, 99, "Dose entre 0,01 et 99"))
                return;
            if (!ChampValide(TxtFreq, 1, 24, "Entre 1 et 24 prises"))
                return;

            ResultValue = new PosologieResult
            {
                Duree = (int)TxtDuration.NumberValue!.Value,
                NombreUniteMedicament = (double)TxtDose.NumberValue!.Value,
                FrequenceDePrises = (int)TxtFreq.NumberValue!.Value,
                Forme = ComboUnit.SelectedItem as string ?? ComboUnit.Text,
                CycleDePrise = ComboCycle.Text,
            };
            DialogResult = true;
            Close();
        }

        private static bool ChampValide(global::DalvoNo.Core.UI.Input.SpMaskedTextBox champ, decimal min, decimal max, string message)
        {
            // A null value fails the check, so an empty field shows the error instead of reaching
            // the result.
            if (champ.NumberValue is decimal valeur && valeur >= min && valeur <= max)
            {
                champ.HasError = false;
                return true;
            }

            champ.ErrorMessage = message;
            champ.HasError = true;
            // Focus and selection let the user retype the rejected value at once.
            champ.Focus();
            champ.SelectAll();
            return false;
        }

        public PosologieResult? ResultValue { get; private set; }
    }
}
