/*
 * Defines the error envelope that a mobile endpoint returns, the set of reason strings allowed in
 * it, and the rule that sorts those reasons. MobileErreur pairs one reason from
 * MobileErreurRaisons with an optional message. A caller hands the received Raison to
 * EstRefusMetier to choose between passing the response on as an expected business refusal and
 * treating it as a failure. Every reason is a const string so that it can appear as a constant
 * pattern in that method's `is ... or ...` chain. A reason added here but not to that chain makes
 * EstRefusMetier return false. The same happens for a null or unrecognised code.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Enveloppe d'erreur renvoyée sur toute réponse non-2xx de <c>/api/mobile/*</c>.
/// L'agent ne diagnostique jamais sur le texte <c>Message</c> : il se base
/// uniquement sur <c>Raison</c>.
/// </summary>
public record MobileErreur(
    string Raison,
    string? Message = null);

/// <summary>
/// Valeurs contrôlées de <see cref="MobileErreur.Raison"/>.
/// </summary>
public static class MobileErreurRaisons
{
    /// <summary>TCP connect échoue / timeout côté agent (géré côté agent).</summary>
    public const string OfficineHorsLigne = "officine_hors_ligne";

    /// <summary>HTTP 504 — la DB locale ne répond pas alors que le serveur est joignable (géré côté agent).</summary>
    public const string OfficineTimeout = "officine_timeout";

    /// <summary>HTTP 426 — version d'agent inférieure au minimum requis.</summary>
    public const string AgentMiseAJourRequise = "agent_mise_a_jour_requise";

    /// <summary>HTTP 403 — <c>tb_Officine.Id != claim officine_id</c> (incohérence de sécurité).</summary>
    public const string OfficineNonAutorisee = "officine_non_autorisee";

    /// <summary>HTTP 401 — refresh token révoqué, expiré ou inconnu.</summary>
    public const string RefreshTokenInvalide = "refresh_token_invalide";

    /// <summary>HTTP 401 — token agent absent ou invalide.</summary>
    public const string EmployeRequis = "employe_requis";

    /// <summary>HTTP 401 — utilisé uniquement si la permission elle-même devait échouer (cas marginal).</summary>
    public const string PermissionRefusee = "permission_refusee";

    /// <summary>HTTP 401 — réponse unifiée PIN inconnu + employé inactif (pas d'oracle d'énumération).</summary>
    public const string PinInvalide = "pin_invalide";

    // ---------- vente ----------

    /// <summary>HTTP 401 — la case « Vente mobile avec l'agent (PIN) » est décochée.</summary>
    public const string VenteMobileDesactivee = "vente_mobile_desactivee";

    /// <summary>HTTP 403 — abonnement sans l'option VENTE_MOBILE_WIFI.</summary>
    public const string PlanInsuffisant = "plan_insuffisant";

    /// <summary>HTTP 409 — caisse de la session clôturée depuis (08/03/2026).</summary>
    public const string CaisseCloturee = "caisse_cloturee";

    // ---------- réception ----------

    /// <summary>HTTP 409 — commande liée déjà réceptionnée/annulée pendant la saisie (course).</summary>
    public const string CommandeDejaTraitee = "commande_deja_traitee";

    /// <summary>HTTP 422 — facture sur un fournisseur autre que celui de la commande liée (×21).</summary>
    public const string FournisseurDifferent = "fournisseur_different";

    /// <summary>HTTP 404 — commande liée annulée : on n'arrive pas à la trouver par programme (×21).</summary>
    public const string CommandeAnnulee = "commande_annulee";

    /// <summary>HTTP 404 — entrée supprimée pendant l'annulation (course) ; ou référencée depuis (08/03/2026).</summary>
    public const string EntreeIntrouvable = "entree_introuvable";

    // ---------- réassort ----------

    /// <summary>HTTP 404 — commande supprimée pendant l'annulation (course) ; ou référencée depuis (08/03/2026).</summary>
    public const string CommandeIntrouvable = "commande_introuvable";

    /// <summary>HTTP 409 — transfert déjà reçu/annulé côté portail pendant la course (×19).</summary>
    public const string TransfertDejaTraite = "transfert_deja_traite";

    // ---------- coffre-fort central ----------

    /// <summary>HTTP 403 — destination « coffre-fort central » mais le dépôt central n'est
    /// pas partenaire (<c>tb_Depot.EstCentralPartenaire = 0</c>). ×30bis : la
    /// <c>Common/SpCreateTransfer</c> l'aurait refusé APRÈS avoir +1 / consommé un
    /// Set — on s'arrête avant.</summary>
    public const string PartenariatRequis = "partenariat_requis";

    // ---------- réapprovisionnement coffre-fort ----------

    /// <summary>HTTP 409 — un des produits de la demande n'est pas lié au
    /// partenaire central (la liaison par forme est déduite de
    /// <c>tb_P_ProduitLocal</c>).</summary>
    public const string PartenaireNonLie = "partenaire_non_lie";

    /// <summary>HTTP 409 — un ou plusieurs produits de la demande sont inconnus.</summary>
    public const string ProduitsInconnus = "produits_inconnus";

    // ---------- comptes/RH ----------

    public const string EmployeIntrouvable = "employe_introuvable";
    /// <summary>
    /// Like EmployeIntrouvable just above it, this reason is listed in EstRefusMetier, so a caller
    /// keeps it as an expected refusal rather than a fault. The pattern compares the raw string
    /// exactly and is case-sensitive. EstRefusMetier("role_introuvable") returns true, but
    /// "Role_Introuvable" or " role_introuvable" returns false. Renaming the constant changes
    /// nothing at runtime. Changing its value changes which Raison texts are recognised.
    /// </summary>
    public const string RoleIntrouvable = "role_introuvable";

    /// <summary>HTTP 409 — le PIN demandé est déjà celui d'un autre employé
    /// actif (contrainte <c>UX_tb_Employes_PinAccesMobile_Actif</c>, etc.).
    /// Message volontairement générique (pas d'oracle d'énumération).</summary>
    public const string PinDejaUtilise = "pin_deja_utilise";

    /// <summary>HTTP 409 — un rôle actif porte déjà ce nom exact (×6).</summary>
    public const string RoleNomDuplique = "role_nom_duplique";

    /// <summary>HTTP 409 — tentative de désactivation/suppression du rôle
    /// « Superviseur » par défaut (×6 — la règle de comptage
    /// compte sur ce nom exact).</summary>
    public const string RoleParDefaut = "role_par_defaut";

    // ---------- Complétude + Absences ----------

    /// <summary>HTTP 404 — produit de référence absent / inactif (manquants,
    /// import CSV).</summary>
    public const string ProduitManquantIntrouvable = "produit_manquant_introuvable";

    /// <summary>HTTP 409 — données d'employé incomplètes ou invalides.</summary>
    public const string EmployeIncomplet = "employe_incomplet";

    /// <summary>HTTP 404 — congé introuvable dans l'officine.</summary>
    public const string CongeIntrouvable = "conge_introuvable";

    /// <summary>HTTP 409 — plage de congé invalide (<c>DateFin &lt; DateDebut</c>).</summary>
    public const string CongeDatesInvalides = "conge_dates_invalides";

    /// <summary>HTTP 404 — fiche de paie introuvable dans l'officine.</summary>
    public const string FichePaieIntrouvable = "fiche_paie_introuvable";

    /// <summary>HTTP 409 — une paie existe déjà pour ce couple employé/mois
    /// (×12, DAL ×12bis).</summary>
    public const string FichePaieDupliquee = "fiche_paie_dupliquee";

    /// <summary>HTTP 400 — mois, année, salaire ou prime hors plage.</summary>
    public const string PeriodePaieInvalide = "periode_paie_invalide";

    /// <summary>HTTP 404 — journée de travail introuvable.</summary>
    public const string JourTravailIntrouvable = "jour_travail_introuvable";

    /// <summary>HTTP 409 — une journée existe déjà pour ce couple
    /// employé/année/jour (×13).</summary>
    public const string JourTravailDuplique = "jour_travail_duplique";

    /// <summary>HTTP 409 — nom du service vide (×7).</summary>
    public const string ServiceIncomplet = "service_incomplet";

    // ---------- Notes rapides ----------

    /// <summary>HTTP 404 — note absente, hors de son officine, ou déjà
    /// traitée ailleurs.</summary>
    public const string NoteIntrouvable = "note_introuvable";

    /// <summary>HTTP 400 — note vide à la création (×20).</summary>
    public const string NoteVide = "note_vide";

    /// <summary>HTTP 400 — image illisible (multipart cassé, décodage côté portail).</summary>
    public const string NoteIllisible = "note_illisible";

    /// <summary>HTTP 400 — le texte (description+quantité) dépasse 500
    /// caractères (×29).</summary>
    public const string NoteTropLongue = "note_trop_longue";

    /// <summary>HTTP 415 — format d'image non supporté.</summary>
    public const string FormatNonSupporte = "format_non_supporte";

    // ---------- Officine — après-sommaire ----------

    /// <summary>HTTP 404 — client inconnu dans l'officine.</summary>
    public const string ClientIntrouvable = "client_introuvable";

    /// <summary>
    /// This task reason is part of the EstRefusMetier chain, as are the two lines that follow it.
    /// AdministrateurRequis, PermissionRefusee, PinInvalide and PlanInsuffisant are defined in this
    /// class but left out of that chain. For those four, EstRefusMetier returns false and the
    /// caller takes the failure path even though each one also denies an action.
    /// </summary>
    public const string TacheRefusee = "tache_refusee";
    /// <summary>
    /// EstRefusMetier returns true for both TacheIntrouvable and TacheRefusee, so it cannot tell a
    /// missing task from a refused one. A caller that must react differently to each has to compare
    /// Raison with these two constants directly.
    /// </summary>
    public const string TacheIntrouvable = "tache_introuvable";
    /// <summary>
    /// Like the reception reasons EntreeIntrouvable and CommandeDejaTraitee, this reason is in the
    /// EstRefusMetier list and returns true there. Each value in this class is a distinct string.
    /// That is the only thing that lets a caller tell one reason from another after EstRefusMetier
    /// has grouped them as refusals.
    /// </summary>
    public const string EntreeCloturee = "entree_cloturee";

    // ---------- Blocage temporaire de vente ----------

    /// <summary>HTTP 403 — la vente est bloquée.</summary>
    public const string VenteBloquee = "vente_bloquee";

    /// <summary>HTTP 403 — l'action exige le rôle « Administrateur »
    /// (déverrouiller / supprimer un blocage).</summary>
    public const string AdministrateurRequis = "administrateur_requis";

    /// <summary>HTTP 404 — blocage absent de cette officine.</summary>
    public const string BlocageIntrouvable = "blocage_introuvable";

    /// <summary>
    /// This sale-block reason is listed in EstRefusMetier, together with VenteBloquee and
    /// BlocageIntrouvable. AdministrateurRequis is the only reason in the sale-block group outside
    /// that list. For example, EstRefusMetier("blocage_invalide") returns true while
    /// EstRefusMetier("administrateur_requis") returns false. A new reason added to this group must
    /// also be added to the chain if it should be propagated as a refusal.
    /// </summary>
    public const string BlocageInvalide = "blocage_invalide";

    /// <summary>HTTP 404 — lot absent de cette officine, ou <c>Qte &lt;= 0</c>.</summary>
    public const string LotIntrouvable = "lot_introuvable";

    /// <summary>HTTP 409 — numéro de facture déjà saisi chez ce fournisseur
    /// (catch unique porté dans <c>SpCreateEntree</c> côté API).</summary>
    public const string FactureEnDouble = "facture_en_double";

    /// <summary>HTTP 422 — fournisseur comptable sans fiche dans l'officine
    /// cible (peu probable — le picker relit <c>PullFournisseurs</c>).</summary>
    public const string FournisseurRequis = "fournisseur_requis";

    /// <summary>HTTP 422 — produit absent, inactif, ou sans <c>IdForme</c>
    /// résolu alors que le client le demandait. Distinct de
    /// <see cref="FournisseurRequis"/> — cause comptable différente.</summary>
    public const string ProduitInactif = "produit_inactif";

    /// <summary>HTTP 409 — plusieurs produits locaux actifs partagent la même
    /// forme CENADI/CNAS (doublon master) : le résolveur exige une forme unique.</summary>
    public const string ProduitNonResolu = "produit_non_resolu";

    /// <summary>
    /// Indique si la raison correspond à un refus métier attendu :
    /// l'appelant la propage telle quelle plutôt que d'y voir une panne.
    /// </summary>
    public static bool EstRefusMetier(string? code) => code is
        CaisseCloturee or
        CommandeDejaTraitee or
        FournisseurDifferent or
        CommandeAnnulee or
        TransfertDejaTraite or
        EntreeIntrouvable or
        CommandeIntrouvable or
        PartenariatRequis or
        PartenaireNonLie or
        EmployeIntrouvable or
        RoleIntrouvable or
        PinDejaUtilise or
        RoleNomDuplique or
        RoleParDefaut or
        ProduitManquantIntrouvable or
        EmployeIncomplet or
        CongeIntrouvable or
        CongeDatesInvalides or
        FichePaieIntrouvable or
        FichePaieDupliquee or
        PeriodePaieInvalide or
        JourTravailIntrouvable or
        JourTravailDuplique or
        ServiceIncomplet or
        NoteIntrouvable or
        NoteVide or
        NoteIllisible or
        NoteTropLongue or
        FormatNonSupporte or
        ClientIntrouvable or
        TacheRefusee or
        TacheIntrouvable or
        EntreeCloturee or
        VenteBloquee or
        BlocageInvalide or
        BlocageIntrouvable or
        LotIntrouvable or
        FactureEnDouble or
        FournisseurRequis or
        ProduitsInconnus or
        ProduitInactif or
        ProduitNonResolu;
}
