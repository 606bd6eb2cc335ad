/*
 * Holds the fixed values the program uses to drive another Windows application: window titles,
 * regular expressions for classifying text, Win32 message, hook and mouse-flag numbers, UI
 * Automation identifiers and a button caption. All members are compile-time constants, so they
 * have no state and no call order, and other assemblies embed their values when compiled.
 */
namespace GarreDex.Core;

public static class Constantes
{
    /// <summary>
    /// A shared pause value. The shown code does not say its unit.
    /// </summary>
    public const int SLEEP = 100;

    #region TITRE DES FENETRES

    /// <summary>
    /// Each title must match the target window's text exactly. Changing one means the window
    /// lookups that use it stop finding it.
    /// </summary>
    public const string TITRE_FEN_MILITAIRE = "Caisse Militaire de la Sécurité Sociale et de la Prévoyance";
    public const string TITRE_FEN_V_CHIFA = "FChifa";
    public const string TITRE_FEN_INTEGREE = "FChifa_Affichage";
    public const string TITRE_FEN_MAIN = "Dalvono";
    public const string TITRE_FEN_PRINCIPALE_CHIFA = "FenPrincipaleChifa";
    public const string TITRE_FEN_SECONDAIRE_CHIFA = "FenSecondaireChifa";

    #endregion

    #region REGEX POUR RECUPERATION DATAS CLIPBOAD

    /// <summary>
    /// Matches an optional leading '&gt;', then digits, then a final 'P'. For example, "12345P" and
    /// "&gt;12345P" match, but "12345" does not.
    /// </summary>
    public const string REGEX_CODE_BARRE = "^[>]?[0-9]+P$";
    /// <summary>
    /// Matches an optional '&gt;' followed only by uppercase A–Z letters. For example, "DOLIPRANE"
    /// matches, but "DOLIPRANE 500" fails on the space and the digits.
    /// </summary>
    public const string REGEX_DESIGNATION = "^[>]?[A-Z]+$";
    /// <summary>
    /// Matches an optional '&gt;', a run of 1–9 digits, an optional dot and then at least one more
    /// digit. For example, "12.50" and "&gt;150" match.
    /// </summary>
    public const string REGEX_PRIX = "^[>]?[1-9]+[.]?[0-9]+$";

    #endregion

    #region MESSAGES WINDOWS

    /// <summary>
    /// These values mirror the standard Win32 ones. Some numbers repeat because they belong to
    /// different groups: 14 is both a hook id here and a message below.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    public const int WM_LBUTTONUP = 514;
    public const int BM_CLICK = 245;
    public const int WM_SETTEXT = 12;
    public const int WM_GETTEXT = 13;
    public const int WM_GETTEXTLENGTH = 14;
    public const int WH_GETMESSAGE = 3;
    public const int WM_COMMAND = 273;
    /// <summary>
    /// This is a notification code, not a message; it travels in the high word of wParam with
    /// WM_COMMAND.
    /// </summary>
    public const int BN_CLICKED = 0;
    public const int CB_FINDSTRINGEXACT = 344;
    public const int CB_FINDSTRING = 332;
    public const int CB_SETCURSEL = 334;
    public const int CB_GETCURSEL = 327;
    /// <summary>
    /// Combo-box messages return this value when no item matches or nothing is selected.
    /// </summary>
    public const int CB_ERR = -1;
    public const int CBN_SELCHANGE = 1;
    /// <summary>
    /// These are bit flags that can be OR-ed together, for example 2 | 4 for a full left click.
    /// </summary>
    public const int MOUSEEVENTF_RIGHTDOWN = 8;
    public const int MOUSEEVENTF_RIGHTUP = 16;
    public const int MOUSEEVENTF_LEFTDOWN = 2;
    public const int MOUSEEVENTF_LEFTUP = 4;
    public const int WM_KEYDOWN = 256;
    public const int WM_KEYUP = 257;
    public const int VK_F5 = 116;
    public const int WM_COPY = 769;

    #endregion

    #region AUTOMATION IDS

    /// <summary>
    /// These are UI Automation AutomationId strings and must match the target controls exactly.
    /// Where two ids name the same field, the target screens differ in which one they expose.
    /// </summary>
    public const string AUTO_ID_NUMERO_FACTURE = "lab_fact_num";
    public const string AUTO_ID_DATE_FACTURE = "lab_fact_date";
    public const string AUTO_ID_NUM_BORD = "lab_fact_num_bord";
    public const string AUTO_ID_NUM_ASSURANCE_CHIFA = "lab_as_num";
    public const string AUTO_ID_NUM_ASSURANCE_HORS_CHIFA = "tb_as_num";
    public const string AUTO_ID_NOM_ASSURE = "lab_as_nom";
    public const string AUTO_ID_PRENOM_ASSURE = "lab_as_prenom";
    public const string AUTO_ID_CENTRE_ASSURE = "lab_as_centre";
    public const string AUTO_ID_PRESCRIPTEUR = "tb_fact_presc";
    public const string AUTO_ID_ETABLISSEMENT = "cb_etab";
    public const string AUTO_ID_BENEFICIAIRE = "cb_benef";
    public const string AUTO_ID_BENEFICIAIRE_DATE_NAISS = "lab_benef_date_nais";
    public const string AUTO_ID_BENEFICIAIRE_TAUX = "lab_benef_taux";
    public const string AUTO_ID_BENEFICIAIRE_FIN_DROIT = "lab_benef_date_fin_droit";
    public const string AUTO_ID_CONSULTATION = "cb_consult";
    public const string AUTO_ID_SPECIALITE = "cb_specialite";
    public const string AUTO_ID_DATE_SOIN = "tb_date_soin";
    public const string AUTO_ID_MEDICAMENT = "tb_medic";
    public const string AUTO_ID_DUREE = "tb_medic_duree";
    public const string AUTO_ID_QTE = "tb_medic_qte";
    public const string AUTO_ID_PPA = "tb_medic_ppa";
    public const string AUTO_ID_NB_POSOLOGIE = "tb_nb_posologie";
    public const string AUTO_ID_TYPE_POSOLOGIE = "cb_type_posologie";
    public const string AUTO_ID_NB_FOIS_POSOLOGIE = "tb_nb_fois_posologie";
    public const string AUTO_ID_PERIODE_POSOLOGIE = "cb_periode_posologie";
    public const string AUTO_ID_MT_ASSURE = "lab_mont_as";
    public const string AUTO_ID_MT_OFFICINE = "lab_mont_ps";
    public const string AUTO_ID_TYPE_MAJORATION = "lab_type_maj";
    public const string AUTO_ID_MT_MAJORATION = "lab_mont_maj";
    public const string AUTO_ID_MT_TOTAL_OFFICINE = "lab_mont_total_ps";
    public const string AUTO_ID_BTN_VALIDER = "btn_valider_ligne_ord";
    public const string AUTO_ID_BTN_MODIFIER = "btn_modifier_ligne_ord";
    public const string AUTO_ID_BTN_SUPPRIMER = "btn_supprimer_ligne_ord";
    public const string AUTO_ID_BTN_ANNULER = "btn_annuler_ligne_ord";
    public const string AUTO_ID_BTN_SUBSTITUER = "btn_substitution";
    public const string AUTO_ID_BTN_NOUVELLE_FACTURE = "btn_nouvelle_facture";
    public const string AUTO_ID_LIST_BOX_MED_TEMP = "listBox_medic";
    public const string AUTO_ID_BTN_FERMER_FACTURE = "btn_fermer";
    public const string AUTO_ID_BTN_FERMER_FACTURE_HORS_CHIFA = "btn_fermer2";
    public const string AUTO_ID_BTN_ANNULER_FACTURE = "btn_annuler_facture";
    public const string AUTO_ID_BTN_ANNULER_FACTURE_HORS_CHIFA = "btn_annuler_facture2";

    #endregion

    #region CAPTIONS

    /// <summary>
    /// This is compared with a menu button's visible text, so it is sensitive to the UI language.
    /// </summary>
    public const string CAPTION_BTN_MENU_VENTE_CHIFA = "Vente CHIFA";

    #endregion
}
