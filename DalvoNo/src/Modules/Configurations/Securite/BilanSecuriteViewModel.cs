/*
 * Drives the security report tab. On first navigation, or through its command, it collects and
 * evaluates the device state and fills counters, a verdict, a subtitle and a list of check rows.
 * It then hands the same result to the shared uploader and shows whether the portal accepted it.
 * Two more commands open Windows security screens through the shell. A static AppCommand navigates
 * to this tab on the UI thread.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace DalvoNo.Modules.Configurations.Securite
{
    /// <summary>
    /// nameof yields the plain string "BilanSecurite", so renaming that class changes the resource
    /// key.
    /// </summary>
    [SecureResource(nameof(BilanSecurite))]
    public class BilanSecuriteViewModel : BindableBase, INavigationAware
    {
        private readonly BilanSecuriteUploader _uploader;
        private bool _charge;

        public BilanSecuriteViewModel(BilanSecuriteUploader uploader)
        {
            _uploader = uploader;
            // ObservesProperty re-evaluates CanExecute whenever EnCours changes, so the command is
            // disabled while an analysis runs.
            AnalyserCommand = new DelegateCommand(async () => await AnalyserAsync(), () => !EnCours).ObservesProperty(() => EnCours);
            OuvrirSecuriteWindowsCommand = new DelegateCommand(() => Ouvrir("windowsdefender:"));
            OuvrirWindowsUpdateCommand = new DelegateCommand(() => Ouvrir("ms-settings:windowsupdate"));
        }

        public DelegateCommand AnalyserCommand { get; }
        public DelegateCommand OuvrirSecuriteWindowsCommand { get; }
        public DelegateCommand OuvrirWindowsUpdateCommand { get; }

        private bool _enCours;
        public bool EnCours { get => _enCours; private set => SetProperty(ref _enCours, value); }

        private NiveauSecurite _niveauGlobal;
        public NiveauSecurite NiveauGlobal { get => _niveauGlobal; private set => SetProperty(ref _niveauGlobal, value); }

        /// <summary>
        /// Shown until the first analysis finishes.
        /// </summary>
        private string _verdict = "Analyse en cours…";
        public string Verdict { get => _verdict; private set => SetProperty(ref _verdict, value); }

        private string _sousTitre;
        public string SousTitre { get => _sousTitre; private set => SetProperty(ref _sousTitre, value); }

        private int _nbCritiques;
        public int NbCritiques { get => _nbCritiques; private set => SetProperty(ref _nbCritiques, value); }

        private int _nbAttentions;
        public int NbAttentions { get => _nbAttentions; private set => SetProperty(ref _nbAttentions, value); }

        private int _nbOk;
        public int NbOk { get => _nbOk; private set => SetProperty(ref _nbOk, value); }

        private string _etatPortail;
        /// <summary>Résultat de l'envoi au portail.</summary>
        public string EtatPortail { get => _etatPortail; private set => SetProperty(ref _etatPortail, value); }

        public System.Collections.ObjectModel.ObservableCollection<ControleSecuriteVm> Controles { get; } = new();

        public async Task AnalyserAsync()
        {
            // Guards against overlapping runs started by the command and by OnNavigatedTo.
            if (EnCours) return;
            EnCours = true;
            Verdict = "Analyse en cours…";
            // Clears the previous upload result so a stale message is not shown during the new
            // run.
            EtatPortail = null;
            try
            {
                // Awaited without ConfigureAwait(false), so when started on the UI thread it
                // resumes there. Afficher needs that because it modifies the bound collection.
                var etat = await CollecteurSecuritePoste.CollecterAsync();
                var controles = BilanSecurite.Evaluer(etat, DateTime.Now);
                // Results are displayed before the upload, so the screen does not wait on the
                // network.
                Afficher(etat, controles);

                // False covers several cases: a missing token, an HTTP error, an exception, or a
                // send already running from the timer.
                bool ok = await _uploader.EnvoyerAsync(etat, controles);
                EtatPortail = ok
                    ? "Bilan transmis au support DalvoNo."
                    : "Bilan non transmis au portail (poste hors ligne ou non activé) — il le sera automatiquement.";
            }
            catch (Exception ex)
            {
                // Only the verdict and subtitle change on failure; the check list keeps whatever
                // the previous run displayed.
                Verdict = "L'analyse a échoué";
                SousTitre = ex.Message;
            }
            finally { EnCours = false; }
        }

        private void Afficher(EtatSecuritePoste etat, List<ControleSecurite> controles)
        {
            Controles.Clear();
            foreach (var c in controles) Controles.Add(new ControleSecuriteVm(c));

            // Info and Inconnu checks fall into none of the three counters.
            NbCritiques = controles.Count(c => c.Niveau == NiveauSecurite.Critique);
            NbAttentions = controles.Count(c => c.Niveau == NiveauSecurite.Attention);
            NbOk = controles.Count(c => c.Niveau == NiveauSecurite.Ok);
            NiveauGlobal = BilanSecurite.NiveauGlobal(controles);

            // For example, a Critique global level with NbCritiques = 3 gives "3 points critiques
            // à corriger". Ok, Info and any other level fall to the default text.
            Verdict = NiveauGlobal switch
            {
                NiveauSecurite.Critique => NbCritiques == 1 ? "1 point critique à corriger" : $"{NbCritiques} points critiques à corriger",
                NiveauSecurite.Attention => NbAttentions == 1 ? "1 point à améliorer" : $"{NbAttentions} points à améliorer",
                NiveauSecurite.Inconnu => "Certaines vérifications n'ont pas pu être faites",
                _ => "Ce poste est bien protégé"
            };

            // In the custom date format, the "à" is copied literally between the date and the
            // time.
            SousTitre = $"{Environment.MachineName}" +
                        $" · {etat.WindowsNom}" +
                        $" · analysé le {etat.CollecteLe:dd/MM/yyyy à HH:mm}" +
                        (etat.EstPosteClient ? " · poste client" : "");
        }

        private static void Ouvrir(string uri)
        {
            // UseShellExecute is required so the shell resolves URI schemes such as
            // "windowsdefender:". A failure to open is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
        }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Prism reuses this instance because IsNavigationTarget returns true, so the flag
            // keeps its value across tab switches.
            if (_charge) return; // ne pas relancer l'analyse à chaque aller-retour d'onglet
            // Set before the await, so a second navigation during the first analysis does not
            // start another one.
            _charge = true;
            await AnalyserAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private static async Task AppCommandAction()
        {
            // Navigation goes through the dispatcher so region changes run on the UI thread,
            // whatever thread invokes the command.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(BilanSecuriteView)));
        }

        public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
        {
            Caption = "Bilan sécurité",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ParametresSidebar2.png",
            ToolTip = "Vérifier la protection du poste contre les virus et les rançongiciels, et l'état des sauvegardes"
        };
    }

    public sealed class ControleSecuriteVm
    {
        public ControleSecuriteVm(ControleSecurite c) => Controle = c;

        public ControleSecurite Controle { get; }
        public string Titre => Controle.Titre;
        public string Famille => Controle.Famille;
        public string Constat => Controle.Constat;
        public string Remede => Controle.Remede;
        /// <summary>
        /// True only for checks that have a non-blank remedy and are not Ok; Info and Inconnu
        /// checks with a remedy still show it.
        /// </summary>
        public bool AUnRemede => !string.IsNullOrWhiteSpace(Controle.Remede) && Controle.Niveau != NiveauSecurite.Ok;
        public NiveauSecurite Niveau => Controle.Niveau;

        /// <summary>
        /// The default arm maps Ok, and any value not listed, to "OK".
        /// </summary>
        public string Badge => Controle.Niveau switch
        {
            NiveauSecurite.Critique => "CRITIQUE",
            NiveauSecurite.Attention => "À AMÉLIORER",
            NiveauSecurite.Inconnu => "NON VÉRIFIÉ",
            NiveauSecurite.Info => "INFO",
            _ => "OK"
        };
    }
}
