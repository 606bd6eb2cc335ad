using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.UIA3;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
namespace GarreDex.Core
{
    public class ChifaContext
    {
        public static Application app;
        private static HWndControl hwndListMedTemp;
        private HWndControl hwndMtAssure;
        public static User32.WinEventDelegate _winEventDelegate;
        public static User32.WinEventDelegate _winEventDelegate1;
        private static GCHandle _gcHandle;
        internal HWndControl Hwnd3000DA { get; private set; }
        internal HWndControl HwndMainWindow { get; set; }
        internal HWndControl HwndFactureChifaWindow { get; set; }
        internal HWndControl HwndDetailFacture { get; set; }
        internal static HWndControl HwndNumeroFacture { get; set; }
        internal HWndControl HwndTypeChifa { get; set; }
        internal HWndControl HwndDateSoin { get; set; }
        internal HWndControl HwndTypeConsultation { get; set; }
        internal HWndControl HwndConsultationGratuite { get; set; }
        internal static HWndControl HwndDateFacture { get; set; }
        internal static HWndControl HwndBeneficiaire { get; private set; }
        internal static HWndControl HwndNumeroBord { get; set; }
        internal static HWndControl HwndNumeroAssurance { get; set; }
        internal static HWndControl HwndNomAssure { get; set; }
        internal static HWndControl HwndPrenomAssure { get; set; }
        internal static HWndControl HwndCPAssure { get; set; }
        internal static HWndControl HwndDateNaissBenef { get; set; }
        internal static HWndControl HwndTauxBenef { get; set; }
        internal static HWndControl HwndFinDroitsBenef { get; set; }
        internal static HWndControl HwndPrescirpteur { get; set; }
        internal static HWndControl HwndNomMedicament { get; set; }
        internal static HWndControl HwndDuree { get; set; }
        internal static HWndControl HwndQte { get; set; }
        internal static HWndControl HwndPPA { get; set; }
        internal static HWndControl HwndPosologieNbrUnite { get; set; }
        internal static HWndControl HwndPosologieForme { get; set; }
        internal static HWndControl HwndPosologieNbrFois { get; set; }
        internal static HWndControl HwndPosologieParJour { get; set; }

        /// <summary>
        /// While the cached handle is zero, a new lookup by name is made on every read and is not
        /// stored.
        /// </summary>
        internal HWndControl HwndMtAssure { get { if (hwndMtAssure == null || hwndMtAssure.Hwnd == 0) { return new HWndControl(ChifaMainWindow, "lab_mont_as"); } else { return hwndMtAssure; } } }
        internal static HWndControl HwndBTNValider { get; set; }
        internal static HWndControl HwndBTNModifier { get; set; }
        internal static HWndControl HwndBTNAnnuler { get; set; }
        internal static HWndControl HwndBTNSupprimer { get; set; }
        internal HWndControl HwndListSuggMed { get; set; }
        /// <summary>
        /// Unlike HwndMtAssure, the control found by name is stored for later reads.
        /// </summary>
        internal static HWndControl HwndMontantAssur { get { if (hwndMontantAssur == null || hwndMontantAssur.Hwnd == IntPtr.Zero) { hwndMontantAssur = new HWndControl(ChifaMainWindow, "lab_mont_as"); } return hwndMontantAssur; } set { hwndMontantAssur = value; } }
        /// <summary>
        /// While the cached handle is zero, a new lookup by name is made on every read and is not
        /// stored.
        /// </summary>
        internal static HWndControl HwndListMedTemp { get { if (hwndListMedTemp == null || hwndListMedTemp.Hwnd == 0) { return new HWndControl(ChifaMainWindow, "listBox_medic"); } else { return hwndListMedTemp; } } }

        public string NumeroFacture { get => HwndNumeroFacture?.GetText() ?? string.Empty; }
        public string TypeChifa { get; set; }
        public string DateSoin { get; set; }
        public string TypeConsultation { get; set; }
        public string ConsultationGratuite { get; set; }
        public DateTime DateFacture { get; set; }
        public string Beneficiaire { get; private set; }
        public string NumeroBord { get; set; }
        public string NumeroAssurance { get => HwndNumeroAssurance?.GetText() ?? string.Empty; }
        public string NomAssure { get; set; }
        public string PrenomAssure { get; set; }
        public string CPAssure { get => HwndCPAssure?.GetText() ?? string.Empty; }
        public string DateNaissBenefText { get => HwndDateNaissBenef?.GetText() ?? string.Empty; }
        /// <summary>
        /// The text must be exactly dd/MM/yyyy, e.g. "05/03/1980". Anything else gives
        /// DateTime.MinValue.
        /// </summary>
        public DateTime DateNaissBenef { get => DateTime.TryParseExact(DateNaissBenefText, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result) ? result : DateTime.MinValue; }
        public decimal TauxBenef { get => ParsePercentage(HwndTauxBenef?.GetText() ?? string.Empty); }
        public DateTime FinDroitsBenef { get => DateTime.TryParseExact(HwndFinDroitsBenef?.GetText() ?? string.Empty, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result) ? result : DateTime.MinValue; }
        public string Prescirpteur { get; set; }
        /// <summary>
        /// This is parsed with the current culture. Unparsable or empty text gives 0.
        /// </summary>
        public decimal MtAssure { get => decimal.TryParse(HwndMontantAssur?.GetText() ?? string.Empty, out decimal result) ? result : decimal.Zero; }
        public static Window ChifaMainWindow { get; private set; }
        internal static DataGridView DataGridMedTemp { get; private set; }
        internal static AutomationElement DetailsFacturePanel { get; private set; }
        internal static AutomationElement FactureChifaPanel { get; private set; }
        public ChifaContext()
        {
            // Only the last constructed instance receives the name-change events hooked in
            // InitializeFacture.
            _winEventDelegate = OnClickSurModifier;
        }
        private void OnClickSurModifier(IntPtr winEventHook, int eventId, IntPtr hwnd, int idObject, int idChild, int eventThread, int eventTime)
        {
            try
            {
                if (hwnd == 0)
                {
                    return;
                }
                // Click sur le bouton "Modifier" de la ligne
                if (hwnd == btnModifierHwnd)
                {
                    // A click on Modifier made by the user, not by this helper, is cancelled at
                    // once and turned into a barcode request.
                    if (!ChifaCRUD.IsModifierInvokedByApp)
                    {
                        ControlFenetre.SendClickSurBoutton(HwndBTNAnnuler.Hwnd);
                        ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
                    }
                    return;
                }
                // Click sur un bouton de fermeture de facture :
                //   btn_fermer          = Fermer     (Vente CHIFA)
                //   btn_fermer2         = Fermer     (Vente hors CHIFA)
                //   btn_annuler_facture2= Annuler    (Vente hors CHIFA)
                //   btn_annuler_facture = Annuler    (Vente CHIFA)
                //   ou bouton de menu "Vente CHIFA"
                if (hwnd == btnFermerFactureHwnd || hwnd == btnAnnulerFactureHwnd || hwnd == btnMenuVenteChifaHwnd)
                {
                    // The main window also caches the Vente CHIFA menu button, so reopening that
                    // menu resets the invoice like closing it.
                    OnFactureReinitialisationRequise?.Invoke(null, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // Ignorer les erreurs
            }
        }
        private static int processId = -1;
        private static bool IsNewChifaOfficineProcess()
        {
            // CHIFA_OFFICINE relancé après mise à jour : autre PID, et l'ancien handle
            // FlaUI pointe vers une fenêtre morte. On compare avec le PID courant.
            Process procCourant = Process.GetProcessesByName("CHIFA_OFFICINE").FirstOrDefault();
            // This is true only when a process is found and its PID differs from the remembered
            // one. With the initial -1, the first call that finds the process therefore reports a
            // restart.
            bool relance = procCourant != null && procCourant.Id != processId;
            // The PID is always overwritten, -1 if no process is found. A second call without a
            // restart returns false.
            processId = procCourant?.Id ?? -1;
            return relance;
        }
        public static void InitializeMainWindow()
        {
            app = Application.Attach("CHIFA_OFFICINE");
            // The PID is stored here so the next IsNewChifaOfficineProcess call does not report
            // the same process as restarted.
            processId = app.ProcessId;
            ChifaMainWindow = app.GetMainWindow(new UIA3Automation()).AsWindow();
        }
        // Délégués de hooks conservés dans des champs statiques pour ne jamais être
        // ramassés par le GC tant que les hooks natifs les référencent.
        // Création/affichage/changement d'état des fenêtres → panneau "Détails Facture :"
        private static readonly User32.WinEventDelegate _windowsHookCallback = new(CallBackSetWinEventHook);
        // Dialogues modaux, apparition/disparition/titre → gestion dialogues
        private static readonly User32.WinEventDelegate _dialogsHookCallback = new(ChifaDialogsCallBack);
        // Focus sur le champ médicament → CodeBarre
        private static readonly User32.WinEventDelegate _focusHookCallback = new(FocusChampMedicamentCallback);
        /// <summary>
        /// Handlers start as empty delegates, so raising these events never meets a null delegate.
        /// </summary>
        public static event EventHandler OnClickBtnModifier = delegate { };
        public static event EventHandler OnFactureReinitialisationRequise = delegate { };
        // Changement de fenêtre d'avant-plan
        private static readonly User32.WinEventDelegate _foregroundHookCallback = new(ForegroundChangeCallback);
        // PID de notre propre process : un passage d'avant-plan depuis celui-ci vers CHIFA est ignoré.
        private static readonly uint dalvoNoProcessId = (uint)Process.GetCurrentProcess().Id;
        // PID de la dernière fenêtre d'avant-plan.
        private static uint dernierForegroundPid = 0;

        // Constantes systèmes Windows pour les styles de fenêtres.
        private const int GWL_STYLE = -16;
        /// <summary>
        /// WS_CHILD. This bit marks a window as a child, not a top-level window.
        /// </summary>
        private const long WS_CHILD_STYLE = 0x40000000L;

        // Hwnd du dernier dialogue modal affiché par CHIFA (classe "#32770"
        // ou fenêtre "WindowsForms10.Window*"). Utilisé pour lui redonner le focus.
        private static nint dernierDialogueModalHwnd = IntPtr.Zero;

        public static event EventHandler OnAfterDeleteLigneFactureChifa = delegate { };
        public static event EventHandler OnBeforeDeleteLigneFactureChifa = delegate { };
        public static event EventHandler OnNouvelleFactureChifa = delegate { };

        // Evenement pour signaler que le panneau "Détails Facture :" de CHIFA_OFFICINE
        // vient d'etre detecte et que les controles Chifa sont initialises.
        public static event EventHandler OnVenteChifaOuverte = delegate { };

        // Evenement pour signaler l'apparition du dialogue "Signature Facture".
        public static event EventHandler OnFactureSigned = delegate { };

        // Hook détectant l'apparition/disparition des dialogues modaux Win32.
        private static nint hookPtrDialogs;
        /// <summary>
        /// Notifie les changements d'état du panneau "Détails Facture :" (Enabled ou non).
        /// Enabled=true → l'utilisateur vient d'ouvrir un dossier.
        /// Enabled=false → l'utilisateur vient de fermer le dossier.
        /// </summary>
        public static event Action<bool> DetailsFactureEnabledChanged = delegate { };

        /// <summary>
        /// Etat actuel du panneau détails facture (true = ouvert, false = fermé).
        /// </summary>
        public static bool IsDetailsFactureEnabled
        {
            get
            {
                return detailsFacturePanelHwnd != IntPtr.Zero && User32.IsWindowEnabled(detailsFacturePanelHwnd);
            }
        }
        public static bool IsDetailsFactureEnabledState;
        private static HWndControl hwndMontantAssur;
        // Hwnd du panneau "Détails Facture :" de CHIFA_OFFICINE.
        private static nint detailsFacturePanelHwnd;
        private static nint factureChifaPanelHwnd;
        /// <summary>
        /// This is null until the first successful init or state change.
        /// </summary>
        private static bool? _detailsFactureEnabledDernier = null;
        // PID Chifa mémorisé depuis le dernier probe — sert de fast-path pour
        // éviter les enum Process.GetProcessesByName à chaque event WinEventHook.
        private static int filterProcessId = -1;
        /// <summary>
        /// Zero marks that no PID probe has run yet.
        /// </summary>
        private static int dernierProbePidTick = 0;
        // Handle du bouton btn_modifier_ligne_ord.
        private static nint btnModifierHwnd;
        private static nint btnFermerFactureHwnd;
        private static nint btnAnnulerFactureHwnd;
        private static nint btnMenuVenteChifaHwnd;
        // Hooks démarrés par HookWindowsInCHIFA_OFFICINE.
        private static nint hookPtrFocus;
        private static nint hookPtrWindows;
        private static nint hookPtrForeground;

        private const int OBJID_WINDOW = 0x00000000;
        private const int CHILDID_SELF = 0x00000000;
        private static bool initVenteChifaEnCours;
        static nint _hHook;               // handle du hook (pour UnhookWinEvent)
        static nint chifaMainWindowHwnd;

        public static void StartGarreDex(System.Windows.Window productsWindow, System.Windows.Window pricipaleWindow)
        {
            // garde-fou : si les handles du panel Détails/Facture ne sont pas valides,
            // on sort plutot que de faire un MoveWindow vers un hwnd=0.
            if (detailsFacturePanelHwnd == 0 || factureChifaPanelHwnd == 0)
            {
                return;
            }
            productsWindow.Show();
            // Intègre la fenetre Produits dans le panel "Détails Facture :" de CHIFA.
            ControlFenetre.IntegrerFenDansChifa(productsWindow, detailsFacturePanelHwnd, 110, 31, 320, 21);
            pricipaleWindow.Show();
            // Calcul dynamique : zone utile jusqu'au bord droit de la fenêtre CHIFA,
            // avec une largeur minimum.
            User32.GetWindowRect(factureChifaPanelHwnd, out User32.RECT rcCPA);
            int hauteurCPA = rcCPA.bottom - rcCPA.top;
            // If the main window rectangle cannot be read, the panel is sized to the default width
            // of 1392.
            int targetWidth = 1392; // default
            if (chifaMainWindowHwnd != IntPtr.Zero && User32.GetWindowRect(chifaMainWindowHwnd, out User32.RECT rcMainWin) != 0)
            {
                // Example: CHIFA right edge 1500 and panel left 100 give 1388, above the 1371
                // floor. The area right of x 991 is then 397 wide.
                targetWidth = Math.Max(1371, (rcMainWin.right - rcCPA.left) - 12);
            }
            // Abscisse de la fenêtre principale dans le panneau facture
            int chifaRightEdge = 991;
            int zoneLarg = targetWidth - chifaRightEdge;
            // The panel is widened first, so the embedded window fits inside it.
            User32.MoveWindow(factureChifaPanelHwnd, 0, 0, targetWidth, hauteurCPA, true);
            ControlFenetre.IntegrerFenDansChifa(pricipaleWindow, factureChifaPanelHwnd,
                chifaRightEdge, 0, zoneLarg, hauteurCPA);
            // Dialog hooks start only after the windows are docked.
            HookDialogsInCHIFA_OFFICINE();
        }
        public string GetRangBeneficiaire()
        {
            string beneficiaireText = HwndBeneficiaire?.GetText() ?? string.Empty;
            // "2 : NOM, PRENOM" gives rang "2". Text without ':' is returned whole, trimmed.
            int deuxPointsIndex = beneficiaireText.IndexOf(':');
            string rang = deuxPointsIndex >= 0 ? beneficiaireText.Substring(0, deuxPointsIndex) : beneficiaireText;
            return rang.Trim();
        }
        public string GetNomBeneficiaire()
        {
            // The part after ':' is split on ','. The name is the first piece, or empty text when
            // nothing follows ':'.
            string[] nomPrenom = ApresDeuxPointsBeneficiaire().Split(',');
            return nomPrenom.Length > 0 ? nomPrenom[0].Trim() : string.Empty;
        }
        public string GetPrenomBeneficiaire()
        {
            // The first name is the second piece. Without a ',' it is empty.
            string[] nomPrenom = ApresDeuxPointsBeneficiaire().Split(',');
            return nomPrenom.Length > 1 ? nomPrenom[1].Trim() : string.Empty;
        }
        private string ApresDeuxPointsBeneficiaire()
        {
            string beneficiaireText = HwndBeneficiaire?.GetText() ?? string.Empty;
            int deuxPointsIndex = beneficiaireText.IndexOf(':');
            // A ':' at the very end gives empty text.
            return deuxPointsIndex >= 0 && deuxPointsIndex + 1 < beneficiaireText.Length
                ? beneficiaireText[(deuxPointsIndex + 1)..]
                : string.Empty;
        }
        /// <summary>
        /// Each call builds a new instance. The delegate assignment in its constructor replaces the
        /// shared _winEventDelegate.
        /// </summary>
        public static ChifaContext GetChifaContext() => new ChifaContext();

        public string GetNomPrenomRangBeneficiaire()
        {
            return $@"
Numero de facture : {HwndNumeroFacture.GetText()}
Date de facture :   {HwndDateFacture.GetText()}
Bénéficiaire :      {HwndBeneficiaire.GetText()}
RangBeneficiaire :  {GetRangBeneficiaire()}
NomBeneficiaire :  {GetNomBeneficiaire()}
PrenomBeneficiaire :      {GetPrenomBeneficiaire()}
Numero de Bord :    {HwndNumeroBord.GetText()}
HwndNumeroAssurance = {HwndNumeroAssurance.GetText()}
HwndNumeroFacture = {HwndNumeroFacture.GetText()}
HwndDateFacture = {HwndDateFacture.GetText()}
HwndBeneficiaire = {HwndBeneficiaire.GetText()}
HwndNumeroBord = {HwndNumeroBord.GetText()}
HwndNumeroAssurance = {HwndNumeroAssurance.GetText()}
HwndNomAssure = {HwndNomAssure.GetText()}
HwndPrenomAssure = {HwndPrenomAssure.GetText()}
HwndCPAssure = {HwndCPAssure.GetText()}
HwndDateNaissBenef = {HwndDateNaissBenef.GetText()}
HwndTauxBenef = {HwndTauxBenef.GetText()}
HwndFinDroitsBenef = {HwndFinDroitsBenef.GetText()}
HwndPrescirpteur = {HwndPrescirpteur.GetText()}
                // Détails de la facture:
HwndNomMedicament = {HwndNomMedicament.GetText()}
HwndDuree = {HwndDuree.GetText()}
HwndQte = {HwndQte.GetText()}
HwndPPA = {HwndPPA.GetText()}
HwndPosologieNbrUnite = {HwndPosologieNbrUnite.GetText()}
HwndPosologieForme = {HwndPosologieForme.GetText()}
HwndPosologieNbrFois = {HwndPosologieNbrFois.GetText()}
HwndPosologieParJour = {HwndPosologieParJour.GetText()}
HwndBTNValider = {HwndBTNValider.GetText()}
HwndBTNAnnuler = {HwndBTNAnnuler.GetText()}
HwndBTNSupprimer = {HwndBTNSupprimer.GetText()}
";
        }
        // ==================== Création des accesseurs HWND ====================

        /// <summary>
        /// Instancie tous les HwndControl à partir des noms des controles WinForms de CHIFA
        /// et installe le hook des changements de nom.
        /// Retourne false si les controles indispensables n'ont pas été trouvés.
        /// </summary>
        private static bool InitializeFacture(Window? chifaMainWindow)
        {
            if (chifaMainWindow == null)
            {
                return false;
            }
            IntPtr chifaHwnd = chifaMainWindow.Properties.NativeWindowHandle.ValueOrDefault;
            if (chifaHwnd == IntPtr.Zero)
            {
                return false;
            }
            chifaMainWindowHwnd = chifaHwnd;

            // Registre nom de controle WinForms → hwnd (le controle visible l'emporte)
            var controles = new Dictionary<string, nint>();
            nint panelDetFacture = IntPtr.Zero;
            foreach ((nint wHwnd, string nomWf) in ControlFenetre.EnumererNomsControlesWinForms(chifaHwnd))
            {
                // When several controls share a WinForms name, the first one found is kept unless
                // it is hidden and a later one is visible.
                if (!controles.TryGetValue(nomWf, out nint prev) || (!User32.IsWindowVisible(prev) && User32.IsWindowVisible(wHwnd)))
                {
                    controles[nomWf] = wHwnd;
                }
                // Repère le panneau 'Détails Facture :' et le bouton de menu 'Vente CHIFA' par leur libellé.
                if (panelDetFacture == IntPtr.Zero || btnMenuVenteChifaHwnd == IntPtr.Zero)
                {
                    string txt = User32.GetWindowCaption(wHwnd).Trim();
                    if (panelDetFacture == IntPtr.Zero && txt == "Détails Facture :")
                    {
                        panelDetFacture = wHwnd;
                    }
                    if (btnMenuVenteChifaHwnd == IntPtr.Zero && txt == "Vente CHIFA" && User32.GetWindowClassName(wHwnd).Contains("BUTTON", StringComparison.OrdinalIgnoreCase))
                    {
                        btnMenuVenteChifaHwnd = wHwnd;
                    }
                }
            }
            detailsFacturePanelHwnd = panelDetFacture;
            const string btnModLc = "btn_modifier_ligne_ord";
            // The presence of the "VenteChifa" control selects the CHIFA layout. Otherwise the
            // "HorsChifa" control names (suffix 2, tb_as_num) are used.
            bool modeVenteChifa = controles.ContainsKey("VenteChifa");
            // If neither panel name exists, the handle is 0 and the sale is not initialised.
            factureChifaPanelHwnd = modeVenteChifa ? controles["VenteChifa"] : controles.GetValueOrDefault("VenteHorsChifa");
            btnFermerFactureHwnd = modeVenteChifa ? controles.GetValueOrDefault("btn_fermer") : controles.GetValueOrDefault("btn_fermer2");
            btnAnnulerFactureHwnd = modeVenteChifa ? controles.GetValueOrDefault("btn_annuler_facture") : controles.GetValueOrDefault("btn_annuler_facture2");

            // ==================== AutomationElements en cache ====================
            // Création UNE FOIS ici à init — évite la recreation à chaque GetChifaContext().
            var automation = chifaMainWindow.Automation;
            // FromHandle failures give null, so a missing panel or grid does not abort the whole
            // init.
            DetailsFacturePanel = FromHandleOuNull(automation, detailsFacturePanelHwnd);
            FactureChifaPanel = FromHandleOuNull(automation, factureChifaPanelHwnd);
            DataGridMedTemp = FromHandleOuNull(automation, controles.GetValueOrDefault("dataGridView1"))?.AsDataGridView();
            btnModifierHwnd = controles.GetValueOrDefault(btnModLc);
            HwndNumeroFacture = FromMap(controles, "lab_fact_num");
            HwndNumeroAssurance = modeVenteChifa ? FromMap(controles, "lab_as_num") : FromMap(controles, "tb_as_num");
            HwndCPAssure = FromMap(controles, "lab_as_centre");
            HwndDateNaissBenef = FromMap(controles, "lab_benef_date_nais");
            HwndTauxBenef = FromMap(controles, "lab_benef_taux");
            HwndBeneficiaire = FromMap(controles, "cb_benef");
            HwndFinDroitsBenef = FromMap(controles, "lab_benef_date_fin_droit");
            HwndNomAssure = FromMap(controles, "lab_as_nom");
            HwndPrenomAssure = FromMap(controles, "lab_as_prenom");
            HwndDateFacture = FromMap(controles, "lab_fact_date");
            HwndNumeroBord = FromMap(controles, "lab_fact_num_bord");
            HwndPrescirpteur = FromMap(controles, "tb_fact_presc");
            HwndMontantAssur = FromMap(controles, "lab_mont_as");
            hwndListMedTemp = FromMap(controles, "listBox_medic");
            HwndNomMedicament = FromMap(controles, "tb_medic");
            HwndDuree = FromMap(controles, "tb_medic_duree");
            HwndQte = FromMap(controles, "tb_medic_qte");
            HwndPPA = FromMap(controles, "tb_medic_ppa");
            HwndPosologieNbrFois = FromMap(controles, "tb_nb_fois_posologie", isCombobox: true);
            HwndPosologieForme = FromMap(controles, "cb_type_posologie");
            HwndPosologieNbrUnite = FromMap(controles, "tb_nb_posologie", isCombobox: true);
            HwndPosologieParJour = FromMap(controles, "cb_periode_posologie");
            HwndBTNValider = FromMap(controles, "btn_valider_ligne_ord");
            HwndBTNModifier = FromMap(controles, "btn_modifier_ligne_ord");
            HwndBTNAnnuler = FromMap(controles, "btn_annuler_ligne_ord");
            HwndBTNSupprimer = FromMap(controles, "btn_supprimer_ligne_ord");

            // ==================== Hook des changements de nom (EVENT_OBJECT_NAMECHANGE) ====================
            if (_hHook != IntPtr.Zero)
            {
                User32.UnhookWinEvent(_hHook);
                _hHook = IntPtr.Zero;
            }
            // The previous handle is freed before a new one is allocated, so exactly one GCHandle
            // pins the delegate passed to the native hook.
            if (_gcHandle.IsAllocated)
            {
                _gcHandle.Free();
            }
            // _winEventDelegate is reassigned by every ChifaContext constructor. The hook uses
            // whichever instance was built last.
            _gcHandle = GCHandle.Alloc(_winEventDelegate);
            // 0x800C = EVENT_OBJECT_NAMECHANGE ; flags 3 = hors contexte, sans notre thread ni notre process.
            _hHook = User32.SetWinEventHook(0x800C, 0x800C, IntPtr.Zero, _winEventDelegate, (uint)processId, 0, 3);

            // The sale counts as ready only if the panels, the medicine grid, the medicine field
            // and the Validate button were all found.
            bool factureInitialisee = detailsFacturePanelHwnd != 0 && factureChifaPanelHwnd != 0 && DataGridMedTemp != null && HwndNomMedicament.Hwnd != 0 && HwndBTNValider.Hwnd != 0;
            if (!factureInitialisee)
            {
                // Clearing the panel handle makes StartGarreDex return early and
                // IsDetailsFactureEnabled report false until a later init succeeds.
                detailsFacturePanelHwnd = 0;
            }
            if (factureInitialisee)
            {
                bool isDetailsFactureEnabled = User32.IsWindowEnabled(detailsFacturePanelHwnd);
                // Initialise l'état suivi pour détecter les changements
                _detailsFactureEnabledDernier = isDetailsFactureEnabled;
                DetailsFactureEnabledChanged?.Invoke(isDetailsFactureEnabled);
            }
            return factureInitialisee;
        }
        // Helpers internes
        private static AutomationElement? FromHandleOuNull(FlaUI.Core.AutomationBase automation, nint hwnd)
        {
            try { return hwnd != IntPtr.Zero ? automation.FromHandle(hwnd) : null; }
            catch { return null; }
        }
        private static HWndControl FromMap(Dictionary<string, nint> controles, string nom, bool isCombobox = false)
        {
            nint handle = controles.GetValueOrDefault(nom);
            // For these controls the text lives in the inner edit box. The first child of class
            // "Edit" is taken, otherwise a WinForms class containing ".EDIT.".
            if (isCombobox && handle != IntPtr.Zero)
            {
                nint childEdit = User32.FindWindowEx(handle, IntPtr.Zero, "Edit", null);
                if (childEdit == IntPtr.Zero)
                {
                    foreach (nint child in User32.GetChildWindows(handle))
                    {
                        if (User32.GetWindowClassName(child).Contains(".EDIT.", StringComparison.OrdinalIgnoreCase))
                        {
                            childEdit = child;
                            break;
                        }
                    }
                }
                // If no edit child is found, the handle becomes zero rather than the combobox
                // itself.
                handle = childEdit;
            }
            return new HWndControl(handle);
        }

        public static bool HasLotChifaBeenRembourse(LotChifa lotChifa)
        {
            // A row matches when field 0 equals CodeCnas, field 4 equals Prix.ToString() (current
            // culture) and field 6 parses to a non-zero amount. Fields are separated by ';'.
            return DataGridMedTemp?.Rows?.Any(r =>
            {
                string[] parts = r.Patterns.LegacyIAccessible.Pattern.Value.ToString().Split(';');
                return parts.Length > 4 && parts[0] == lotChifa.CodeCnas
                    && parts[4] == lotChifa.Prix.ToString()
                    && decimal.Parse(parts[6]) != decimal.Zero;
            }) ?? true;
        }

        private static decimal ParsePercentage(string percentageString)
        {
            decimal result = decimal.Zero;
            if (string.IsNullOrWhiteSpace(percentageString))
            {
                return decimal.Zero;
            }

            // "15 %" or "15%" gives 0.15. Empty or unparsable text gives 0.
            if (decimal.TryParse(percentageString.Trim().TrimEnd('%'), out decimal percentage))
            {
                result = percentage / 100m;
            }

            return result;
        }

        // Changement de fenêtre d'avant-plan : quand la fenêtre principale de CHIFA revient
        // au premier plan depuis un autre process, on déclenche la saisie code-barre.
        private static void ForegroundChangeCallback(nint winEventHook, int eventId, nint hwnd, int idObject, int idChild, int eventThread, int eventTime)
        {
            try
            {
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                User32.GetWindowThreadProcessId(hwnd, out uint pidOwner);
                uint prevPid = dernierForegroundPid;
                // The last PID is updated before the Chifa filter, so every foreground change is
                // tracked, not only those to CHIFA.
                dernierForegroundPid = pidOwner;
                // On ne reagit QUE quand l'avant-plan change vers la fenetre principale Chifa.
                if (hwnd != chifaMainWindowHwnd)
                {
                    return;
                }
                // On ignore les transitions internes a CHIFA et celles venant de notre propre process.
                if (prevPid == pidOwner || prevPid == dalvoNoProcessId)
                {
                    return;
                }
                ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
            }
            catch (Exception)
            {
                // Ignorer les erreurs.
            }
        }
        private static void FocusChampMedicamentCallback(nint winEventHook, int eventId, nint hwnd, int idObject, int idChild, int eventThread, int eventTime)
        {
            try
            {
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                // Filtre sur CHIFA_OFFICINE - evite les faux positifs des autres process.
                if (!EstFenetreDeChifaOfficine(hwnd))
                {
                    return;
                }
                // No request is made while automation drives the fields or while a modal has
                // disabled the main window.
                if (ChifaCRUD.EstAutomationEnCours || ChifaEstDesactivee)
                {
                    return;
                }
                // Matchage direct sur le hwnd du control medicament.
                HWndControl? media = ChifaContext.HwndNomMedicament;
                if (!(media != null && media.Hwnd != IntPtr.Zero && hwnd == media.Hwnd))
                {
                    // Sinon verifie classname + nom du controle WinForms
                    string className = User32.GetWindowClassName(hwnd);
                    if (!className.StartsWith("WindowsForms10", StringComparison.Ordinal))
                    {
                        return;
                    }
                    var focusedControlName = ControlFenetre.NomControleWinForms(hwnd);
                    if (focusedControlName != "tb_medic")
                    {
                        return;
                    }
                }
                ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
            }
            catch (Exception)
            {
                // Ignorer les erreurs du callback.
            }
        }
        // Vrai quand la fenêtre principale de CHIFA est désactivée.
        private static bool ChifaEstDesactivee
        {
            get
            {
                return chifaMainWindowHwnd != IntPtr.Zero && !User32.IsWindowEnabled(chifaMainWindowHwnd);
            }
        }

        /// <summary>
        /// Hwnd du dernier dialogue modal montré par CHIFA.
        /// IntPtr.Zero si aucun dialogue n'est mémorisé ou s'il n'est plus visible.
        /// </summary>
        public static IntPtr DialogueModalActif
        {
            get
            {
                if (dernierDialogueModalHwnd == IntPtr.Zero || !User32.IsWindowVisible(dernierDialogueModalHwnd))
                {
                    return IntPtr.Zero;
                }
                return dernierDialogueModalHwnd;
            }
        }
        /// <summary>
        /// Force le foreground Windows sur le modal actuellement affiché par CHIFA.
        /// L'activation est légèrement différée pour laisser CHIFA terminer l'ouverture
        /// du dialogue.
        /// </summary>
        public static void ActiverDialogueModalActif()
        {
            IntPtr hwnd = DialogueModalActif;
            if (hwnd != IntPtr.Zero)
            {
                DonnerFocusModalAsync(hwnd);
            }
        }

        // Fenêtre de premier niveau visible de type dialogue ("#32770" ou fenêtre WinForms).
        private static bool EstDialogueModalChifa(nint hwnd)
        {
            if (hwnd == IntPtr.Zero || hwnd == chifaMainWindowHwnd)
            {
                return false;
            }
            if (!User32.IsWindowVisible(hwnd))
            {
                return false;
            }
            // Child windows are excluded, so only top-level dialogs are kept.
            if ((User32.GetWindowLong(hwnd, GWL_STYLE) & WS_CHILD_STYLE) != 0L)
            {
                return false;
            }
            string className = User32.GetWindowClassName(hwnd);
            return className == "#32770" || className.StartsWith("WindowsForms10.Window", StringComparison.Ordinal);
        }

        // Attache temporairement notre thread aux threads de la fenêtre cible et de l'avant-plan
        // pour pouvoir lui donner le focus. Retourne vrai si la fenêtre est au premier plan.
        private static bool ForcerFocusFenetre(nint hwnd)
        {
            nint threadCourant = User32.GetCurrentThreadId();
            nint threadCible = User32.GetWindowThreadProcessId(hwnd, IntPtr.Zero);
            nint threadAvantPlan = User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), IntPtr.Zero);
            bool attacheCible = false;
            bool attacheAvantPlan = false;
            try
            {
                // SetForegroundWindow is refused from a background thread unless its input is
                // attached to the foreground thread. Attaching to the target thread as well lets
                // SetActiveWindow and SetFocus act on it.
                if (threadCible != IntPtr.Zero && threadCible != threadCourant)
                {
                    attacheCible = User32.AttachThreadInput(threadCourant, threadCible, true) != IntPtr.Zero;
                }
                if (threadAvantPlan != IntPtr.Zero && threadAvantPlan != threadCourant && threadAvantPlan != threadCible)
                {
                    attacheAvantPlan = User32.AttachThreadInput(threadCourant, threadAvantPlan, true) != IntPtr.Zero;
                }
                User32.BringWindowToTop(hwnd);
                User32.SetForegroundWindow(hwnd);
                User32.SetActiveWindow(hwnd);
                User32.SetFocus(hwnd);
            }
            finally
            {
                if (attacheCible)
                {
                    User32.AttachThreadInput(threadCourant, threadCible, false);
                }
                if (attacheAvantPlan)
                {
                    User32.AttachThreadInput(threadCourant, threadAvantPlan, false);
                }
            }
            // Success is judged only by the real foreground window, because the calls above can
            // fail silently.
            return User32.GetForegroundWindow() == hwnd;
        }

        // Jusqu'à 3 essais différés pour donner le focus au dialogue tant qu'il est visible.
        private static async void DonnerFocusModalAsync(nint hwnd)
        {
            try
            {
                for (int essai = 0; essai < 3; essai++)
                {
                    // The delays are 60, 120 and 120 ms, at most 300 ms in total. The loop stops
                    // as soon as the dialog is hidden or has focus.
                    await Task.Delay(essai == 0 ? 60 : 120);
                    if (!User32.IsWindowVisible(hwnd))
                    {
                        return;
                    }
                    if (ForcerFocusFenetre(hwnd))
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Ignorer les erreurs.
            }
        }

        // Gestion des dialogues de CHIFA : mémorisation/focus des modales, réponse automatique
        // aux confirmations de ligne et notification des lignes supprimées et de la signature.
        private static void ChifaDialogsCallBack(nint winEventHook, int eventId, nint hwnd, int idObject, int idChild, int eventThread, int eventTime)
        {
            try
            {
                string titre = string.Empty;
                HWndControl fenetre = new() { Hwnd = hwnd };
                switch (eventId)
                {
                    // EVENT_OBJECT_SHOW
                    case 0x8002:
                        // Only top-level dialog windows themselves count, not their child objects.
                        if (idObject == OBJID_WINDOW && idChild == CHILDID_SELF && EstDialogueModalChifa(hwnd))
                        {
                            titre = fenetre.GetText();
                            // Delete and check prompts are answered automatically on creation.
                            // They are not remembered as the active modal and are not given focus,
                            // so closing them does not trigger a barcode request.
                            if (titre != "Suppression Ligne Ordonnance" && titre != "Vérification Ligne Ordonnance")
                            {
                                dernierDialogueModalHwnd = hwnd;
                                DonnerFocusModalAsync(hwnd);
                            }
                        }
                        break;
                    // EVENT_OBJECT_DESTROY / EVENT_OBJECT_HIDE
                    case 0x8001:
                    case 0x8003:
                        // Only hiding or destroying the remembered dialog counts. Barcode input is
                        // requested again only when no automation is running and the main window
                        // is enabled again.
                        if (hwnd == dernierDialogueModalHwnd)
                        {
                            dernierDialogueModalHwnd = IntPtr.Zero;
                            if (!ChifaCRUD.EstAutomationEnCours && !ChifaEstDesactivee)
                            {
                                ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
                            }
                        }
                        break;
                    // EVENT_OBJECT_CREATE
                    case 0x8000:
                        titre = fenetre.GetText();
                        if (titre == "Suppression Ligne Ordonnance")
                        {
                            List<LotChifa> lotsAvant = new();
                            List<LotChifa> lotsApres = new();
                            // Listeners are told before the grid is read and before the dialog is
                            // answered, so they see the line still present.
                            OnBeforeDeleteLigneFactureChifa?.Invoke(null, EventArgs.Empty);
                            // The first grid row is skipped when reading lines. With one row or
                            // fewer the list stays empty, so nothing is reported as deleted.
                            if (DataGridMedTemp.Rows.Length > 1)
                            {
                                lotsAvant = DataGridMedTemp.Rows.Skip(1).Select(LireLotChifa).ToList();
                            }
                            // The grid is read again only after the Yes/Oui click has been sent,
                            // so the second read reflects the deletion.
                            AnswerMessageBoxYesNo(hwnd, "&Yes", "&Oui", "Yes", "Oui");
                            if (DataGridMedTemp.Rows.Length > 1)
                            {
                                lotsApres = DataGridMedTemp.Rows.Skip(1).Select(LireLotChifa).ToList();
                            }
                            // Deleted lines are the (CodeCnas, Prix) pairs that were in the grid
                            // before the answer and are gone after it. They are compared through
                            // LotChifaComparer, not by reference.
                            List<LotChifa> lotsSupprimes = lotsAvant.Except(lotsApres, new LotChifaComparer()).ToList();
                            OnAfterDeleteLigneFactureChifa?.Invoke(lotsSupprimes, EventArgs.Empty);
                        }
                        if (titre == "Vérification Ligne Ordonnance")
                        {
                            AnswerMessageBoxYesNo(hwnd, "&Yes", "&Oui", "Yes", "Oui");
                        }
                        if (titre == "Signature Facture")
                        {
                            OnFactureSigned?.Invoke(null, EventArgs.Empty);
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Ignorer les erreurs du callback.
            }

            // Row text is split on ';', with field 0 as the CNAS code and field 4 as the price.
            static LotChifa LireLotChifa(DataGridViewRow r)
            {
                string[] parts = r.Patterns.LegacyIAccessible.Pattern.Value.ToString().Split(";");
                return new LotChifa { CodeCnas = parts[0], Prix = decimal.Parse(parts[4]) };
            }
        }

        /// <summary>
        /// Verifie si le hwnd appartient bien a une fenetre de CHIFA_OFFICINE en utilisant
        /// le filtre filterProcessId. Si filterProcessId est obsolete (apres relance CHIFA),
        /// tente une mise a jour via Process.GetProcessesByName et compare.
        ///
        /// Le probe est limité à 1×/sec pour éviter des énumérations coûteuses répétées.
        /// </summary>
        private static bool EstFenetreDeChifaOfficine(nint hwnd)
        {
            User32.GetWindowThreadProcessId(hwnd, out uint hwndPid);
            if (hwndPid == 0u)
            {
                return false;
            }
            if (filterProcessId > 0 && (int)hwndPid == filterProcessId)
            {
                return true;
            }
            // Fenêtre potentiellement différente : on rafraîchit UNIQUEMENT si
            // le throttle le permet (1×/sec).
            int now = Environment.TickCount;
            // Environment.TickCount is an int that wraps. The unchecked subtraction still gives
            // the elapsed milliseconds across a wrap. Zero means no probe has run yet. Within one
            // second of a probe, any window whose PID differs from the cached one is rejected
            // without a new lookup.
            if (dernierProbePidTick != 0 && (now - dernierProbePidTick) < 1000)
            {
                return false;
            }
            dernierProbePidTick = now;
            // If no CHIFA_OFFICINE process exists, the filter becomes -1 and every window is
            // rejected until the next probe.
            filterProcessId = Process.GetProcessesByName("CHIFA_OFFICINE").FirstOrDefault()?.Id ?? -1;
            return filterProcessId > 0 && (int)hwndPid == filterProcessId;
        }

        // Lance une seule initialisation de la vente Chifa à la fois, en arrière-plan.
        private static void ScheduleInitialisationVenteChifa()
        {
            // Creation and show of the panel can both arrive. This guard keeps a single running
            // init.
            if (initVenteChifaEnCours)
            {
                return;
            }

            initVenteChifaEnCours = true;
            _ = InitialiserVenteChifaAsync();
        }

        private static async Task InitialiserVenteChifaAsync()
        {
            try
            {
                for (int essai = 0; essai < 5; essai++)
                {
                    // The delays are 150 ms and then 400 ms four times, at most 1750 ms before
                    // giving up silently.
                    await Task.Delay(essai == 0 ? 150 : 400);
                    try
                    {
                        // The main window is reattached only after a restart or before the first
                        // attach, so a valid FlaUI window is reused.
                        if (IsNewChifaOfficineProcess() || ChifaMainWindow == null)
                        {
                            InitializeMainWindow();
                        }
                        if (InitializeFacture(ChifaMainWindow))
                        {
                            OnVenteChifaOuverte?.Invoke(null, EventArgs.Empty);
                            return;
                        }
                    }
                    catch
                    {
                        // WinForms/UIA peut être encore en initialisation pendant la fenêtre CHIFA.
                    }
                }
            }
            finally
            {
                // The flag is reset in finally, so a failed or exhausted attempt does not block
                // later schedules.
                initVenteChifaEnCours = false;
            }
        }

        public static void CallBackSetWinEventHook(IntPtr winEventHook, int eventId, IntPtr hwnd, int idObject, int idChild, int eventThread, int eventTime)
        {
            try
            {
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                if (!EstFenetreDeChifaOfficine(hwnd))
                {
                    return;
                }
                switch (eventId)
                {
                    // EVENT_OBJECT_CREATE / EVENT_OBJECT_SHOW : apparition du panneau
                    // "Détails Facture :" → initialisation de la vente Chifa.
                    case 0x8000:
                    case 0x8002:
                        // Only the window object itself is considered, so events from child parts
                        // of a window are ignored.
                        if (idObject == OBJID_WINDOW && idChild == CHILDID_SELF)
                        {
                            HWndControl hwndCreatedEdit = new() { Hwnd = hwnd };
                            if (hwndCreatedEdit.GetText() == "Détails Facture :")
                            {
                                ScheduleInitialisationVenteChifa();
                            }
                        }
                        break;
                    // EVENT_OBJECT_STATECHANGE : le panneau "Détails Facture :" est activé ou désactivé.
                    case 0x800A:
                        bool isDetailsByCaption = false;
                        HWndControl candidate = new() { Hwnd = hwnd };
                        string candText = candidate.GetText();
                        // A panel is recognised by caption, or by the known handle when its
                        // caption cannot be read.
                        if (candText == "Détails Facture :" || (detailsFacturePanelHwnd != IntPtr.Zero && hwnd == detailsFacturePanelHwnd))
                        {
                            isDetailsByCaption = true;
                        }

                        if (isDetailsByCaption)
                        {
                            bool isDetailsFactureEnabled = candidate.IsEnabled();
                            // Event DetailsFactureEnabledChanged filtré sur CHANGEMENT d'état.
                            if (_detailsFactureEnabledDernier != isDetailsFactureEnabled)
                            {
                                _detailsFactureEnabledDernier = isDetailsFactureEnabled;
                                DetailsFactureEnabledChanged?.Invoke(isDetailsFactureEnabled);
                            }
                            if (isDetailsFactureEnabled)
                            {
                                // Ré-initialise si CHIFA a été relancé ou si le panneau a un nouveau hwnd.
                                if (IsNewChifaOfficineProcess())
                                {
                                    InitializeMainWindow();
                                    InitializeFacture(ChifaMainWindow);
                                }
                                else if (IsNewFacturePanel(hwnd))
                                {
                                    InitializeFacture(ChifaMainWindow);
                                }
                                // This fires on every enable, including when no re-init was
                                // needed.
                                OnNouvelleFactureChifa?.Invoke(isDetailsFactureEnabled, EventArgs.Empty);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                // Ignorer les erreurs
            }
        }

        /// <summary>
        /// A zero handle is never treated as a new panel.
        /// </summary>
        private static bool IsNewFacturePanel(nint hwndPanel) => hwndPanel != IntPtr.Zero && hwndPanel != detailsFacturePanelHwnd;

        /// <summary>
        /// Clique sur le premier bouton du dialogue dont le libellé figure parmi les réponses possibles.
        /// </summary>
        public static void AnswerMessageBoxYesNo(nint hwnd, params string[] possibleAnswers)
        {
            HWndControl dialogue = new() { Hwnd = hwnd };
            foreach (nint enfant in User32.GetChildWindows(hwnd))
            {
                if (enfant == IntPtr.Zero)
                {
                    continue;
                }
                HWndControl bouton = new() { Hwnd = enfant };
                // The first child whose text is in the list is clicked. If none matches, nothing
                // is clicked and the dialog stays open.
                if (possibleAnswers.Contains(bouton.GetText()))
                {
                    // The dialog is focused before the click is sent.
                    dialogue.Focus();
                    ControlFenetre.SendClickSurBoutton(enfant);
                    return;
                }
            }
        }

        /// <summary>
        /// Hook winevent sur les apparitions/disparitions de fenêtres et changements d'état
        /// dans le process CHIFA_OFFICINE, pour la gestion des dialogues.
        /// </summary>
        public static void HookDialogsInCHIFA_OFFICINE()
        {
            if (hookPtrDialogs != IntPtr.Zero)
            {
                User32.UnhookWinEvent(hookPtrDialogs);
                hookPtrDialogs = IntPtr.Zero;
            }
            
            Process[] processes = Process.GetProcessesByName("CHIFA_OFFICINE");
            // If CHIFA_OFFICINE is not running, the PID is 0 and the hook receives these events
            // from every process.
            uint targetPid = (uint)(processes.FirstOrDefault()?.Id ?? 0);
            // EVENT_OBJECT_CREATE (0x8000) .. EVENT_OBJECT_STATECHANGE (0x800A), hors contexte.
            hookPtrDialogs = User32.SetWinEventHook(0x8000, 0x800A, IntPtr.Zero,
                    _dialogsHookCallback, targetPid, 0, 0);
        }
        /// <summary>
        /// Installe les hooks de détection du panneau "Détails Facture :", du changement
        /// d'avant-plan et du focus sur le champ medicament.
        /// </summary>
        public static void HookWindowsInCHIFA_OFFICINE()
        {
            if (hookPtrWindows != IntPtr.Zero)
            {
                User32.UnhookWinEvent(hookPtrWindows);
                hookPtrWindows = IntPtr.Zero;
            }
            
            // EVENT_OBJECT_CREATE (0x8000) .. EVENT_OBJECT_STATECHANGE (0x800A), hors contexte.
            hookPtrWindows = User32.SetWinEventHook(0x8000, 0x800A, IntPtr.Zero, _windowsHookCallback, 0, 0, 0);
            if (hookPtrForeground != IntPtr.Zero)
            {
                User32.UnhookWinEvent(hookPtrForeground);
                hookPtrForeground = IntPtr.Zero;
            }
            // EVENT_SYSTEM_FOREGROUND (0x0003), hors contexte.
            hookPtrForeground = User32.SetWinEventHook(0x0003, 0x0003, IntPtr.Zero, _foregroundHookCallback, 0, 0, 0);
            if (hookPtrFocus != IntPtr.Zero)
            {
                User32.UnhookWinEvent(hookPtrFocus);
                hookPtrFocus = IntPtr.Zero;
            }
            // EVENT_OBJECT_FOCUS (0x8005), hors contexte et sans notre process.
            hookPtrFocus = User32.SetWinEventHook(0x8005, 0x8005, IntPtr.Zero,
                              _focusHookCallback, 0, 0, 2);
            // Si le panneau "Détails Facture :" est déjà affiché, on initialise tout de suite.
            if (TrouverPanneauDetailsFactureExistant() != IntPtr.Zero)
            {
                ScheduleInitialisationVenteChifa();
            }
        }

        /// <summary>
        /// Cherche parmi les fenêtres enfants visibles de CHIFA_OFFICINE celle dont le texte
        /// est EXACTEMENT 'Détails Facture :' (avec espace AVANT les ':').
        /// </summary>
        private static nint TrouverPanneauDetailsFactureExistant()
        {
            try
            {
                var chifaProcess = Process.GetProcessesByName("CHIFA_OFFICINE").FirstOrDefault();
                if (chifaProcess == null || chifaProcess.MainWindowHandle == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                foreach (nint c in User32.GetChildWindows(chifaProcess.MainWindowHandle))
                {
                    if (!User32.IsWindowVisible(c))
                    {
                        continue;
                    }
                    // The text is trimmed before the comparison, so padding around the caption is
                    // ignored.
                    string txt = ControlFenetre.GetText(c)?.Trim();
                    if (txt == "Détails Facture :")
                    {
                        return c;
                    }
                }
            }
            catch
            {
                // CHIFA en cours de fermeture.
            }
            return IntPtr.Zero;
        }

        private sealed class LotChifaComparer : IEqualityComparer<LotChifa>
        {
            public bool Equals(LotChifa? x, LotChifa? y)
            {
                // Two lots are equal when both CodeCnas and Prix match. Two nulls are equal.
                return x?.CodeCnas == y?.CodeCnas && x?.Prix == y?.Prix;
            }
            [SuppressMessage("Major Bug", "S3335:Object.GetHashCode() implementations should use all fields compared in Object.Equals()", Justification = "<En attente>")]
            public int GetHashCode([DisallowNull] LotChifa obj)
            {
                return base.GetHashCode();
            }
        }
    }
}
