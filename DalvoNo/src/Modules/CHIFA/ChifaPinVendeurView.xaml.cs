/*
 * Asks for the seller's PIN on a CHIFA invoice and shows administrative details from
 * ChifaPinVendeurInfos beside it. The label properties turn blank or zero values into a dash. A
 * static field holds the most recently shown window: Demander creates and shows it on the UI
 * thread, Actualiser replaces its data and Fermer closes it. Closing clears the field, so
 * EstAffiche becomes false. Validating reports null for the admin PIN or the id of an active
 * employee, then closes; an unknown PIN clears the box and shows an error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarreDex.Core;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// Informations administratives affichées à côté du PIN vendeur.
    /// </summary>
    public class ChifaPinVendeurInfos
    {
        private const string Vide = "—";

        public string NumeroFacture { get; set; }
        public string NumeroAssure { get; set; }
        public string Rang { get; set; }
        public string BeneficiaireNom { get; set; }
        public string BeneficiairePrenom { get; set; }
        public string DateNaissance { get; set; }
        public string CentrePayeur { get; set; }
        public decimal Taux { get; set; }
        public DateTime? FinDroits { get; set; }
        public DateTime? DateSoin { get; set; }
        public decimal MontantAssure { get; set; }
        public string CarteAssure { get; set; }
        public string CarteRegime { get; set; }

        /// <summary>
        /// Sinon trims real text and maps null or whitespace to the dash.
        /// </summary>
        public string NumeroFactureLabel => Sinon(NumeroFacture);

        /// <summary>
        /// Computed on every read, so it shows the time of the read, not a time stored when the
        /// infos were built.
        /// </summary>
        public string DateLabel => DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        public string DateSoinLabel => DateSoin?.ToString("dd/MM/yyyy") ?? Vide;

        /// <summary>
        /// With NumeroAssure "123" and Rang "2" this gives "123 / rang 2"; with a blank Rang it
        /// gives just "123".
        /// </summary>
        public string AssureLabel
            => string.IsNullOrWhiteSpace(Rang)
                ? Sinon(NumeroAssure)
                : $"{Sinon(NumeroAssure)} / rang {Rang}";

        public string BeneficiaireLabel
        {
            get
            {
                // Trim removes the stray space when one part is null or empty; if both are
                // missing, the result is blank and the placeholder is shown.
                string nom = (BeneficiaireNom + " " + BeneficiairePrenom).Trim();
                return string.IsNullOrWhiteSpace(nom) ? "Pas encore sélectionné" : nom;
            }
        }

        public string DateNaissanceLabel => Sinon(DateNaissance);

        public string CentreLabel => Sinon(CentrePayeur);

        /// <summary>
        /// Formatting uses the current culture: 12.5 becomes "12,5 %" under French settings, and
        /// zero or negative values give the dash.
        /// </summary>
        public string TauxLabel => Taux > 0 ? $"{Taux:0.##} %" : Vide;

        public string FinDroitsLabel => FinDroits?.ToString("dd/MM/yyyy") ?? Vide;

        public string MontantAssureLabel => MontantAssure > 0 ? $"{MontantAssure:N2}" : Vide;

        public string CarteLabel
            => !string.IsNullOrWhiteSpace(CarteAssure)
                ? (string.IsNullOrWhiteSpace(CarteRegime) ? CarteAssure : $"{CarteAssure} ({CarteRegime})")
                : "Aucune carte lue";

        private static string Sinon(string valeur)
            => string.IsNullOrWhiteSpace(valeur) ? Vide : valeur.Trim();
    }

    /// <summary>
    /// Demande du PIN vendeur d'une facture CHIFA (mode multi-utilisateur) : une seule fenêtre à la
    /// fois ; le PIN d'un employé actif, ou celui du titulaire (sans employé), désigne le vendeur.
    /// </summary>
    public partial class ChifaPinVendeurView : Window
    {
        private static ChifaPinVendeurView _courante;
        private readonly Action<int?> _vendeur;

        public static bool EstAffiche => _courante != null;

        private ChifaPinVendeurView(ChifaPinVendeurInfos infos, Action<int?> vendeur)
        {
            InitializeComponent();
            DataContext = infos;
            _vendeur = vendeur;
            // The identity check stops an older window that closes late from clearing a newer one.
            Closed += (_, _) => { if (_courante == this) _courante = null; };
        }

        /// <summary>
        /// Invoke blocks the caller until the window is shown. The result is always true.
        /// </summary>
        public static bool Demander(ChifaPinVendeurInfos infos, Action<int?> vendeur)
            => Application.Current.Dispatcher.Invoke(() =>
            {
                _courante = new ChifaPinVendeurView(infos, vendeur);
                _courante.Show();
                _courante.Pin.Focus();
                return true;
            });

        public static void Actualiser(ChifaPinVendeurInfos infos)
            => Application.Current.Dispatcher.Invoke(() => { if (_courante != null) _courante.DataContext = infos; });

        public static void Fermer()
            => Application.Current.Dispatcher.Invoke(() => _courante?.Close());

        private void PinKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) Valider(sender, e);
        }

        private void Valider(object sender, RoutedEventArgs e)
        {
            string pin = Pin.Password;
            using var db = new DalvoNo.Models.AppDbContext();
            var officine = db.Set<DalvoNo.Models.OfficineSet>().FirstOrDefault();
            // The admin PIN only matches when it is non-empty, so an empty entry cannot match a
            // missing admin PIN. Null tells the callback the holder is the seller.
            if (!string.IsNullOrEmpty(officine?.AdminPin) && officine.AdminPin == pin)
            {
                _vendeur(null);
                Close();
                return;
            }
            // Only active employees match. If several share the code, FirstOrDefault picks one of
            // them.
            var employe = db.Set<DalvoNo.Models.EmployeSet>().FirstOrDefault(x => x.CodePIN == pin && x.Actif);
            if (employe == null)
            {
                Pin.Clear();
                Erreur.Text = "Code PIN incorrect. Veuillez réessayer.";
                return;
            }
            _vendeur(employe.Id);
            Close();
        }
    }
}
