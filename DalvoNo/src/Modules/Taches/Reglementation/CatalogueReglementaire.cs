/*
 * Holds the pharmacy holder's fixed catalogue of regulatory notices as plain data, with no
 * database or screen code. The category constants name the groups and Categories gives their
 * display order. Tous lists every notice in that same grouping. Each notice is either a repeated
 * routine (Mode "Routine" with a frequency, an optional day of month, an hour and a duration in
 * minutes) or a dated obligation: a period in months, an optional fixed month and day, and a
 * notice period in days. ParCode indexes Tous by code when the class is first used, and Trouver
 * reads only that index. AAjouter filters Tous, and LibelleCertitude turns a certainty tag into
 * screen text.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.Taches.Reglementation;

/// <summary>
/// Notices réglementaires officinales, au titulaire : métier PUR, sans EF ni WPF.
/// Chaque notice dit CE QU'IL FAUT FAIRE et cite sa référence — texte algérien ou,
/// à défaut, bonne pratique explicitement marquée « à confirmer ».
/// </summary>
public static class CatalogueReglementaire
{
    /// <summary>
    /// Each entry's Categorie is set from one of these constants, not from a literal, so grouping
    /// or comparing by category stays consistent with Categories. Tous places its entries in the
    /// same category order that Categories lists, starting with the three entries of this one: the
    /// yearly Ordre fee, the inspection-readiness self-check, and the monthly routine on the 25th
    /// that checks the next month's duty rota.
    /// </summary>
    public const string CategorieExercice = "Exercice pharmaceutique";
    /// <summary>
    /// Four entries carry this category: the quarterly inventory anchored on 31 March, the daily
    /// 19:00 printout of the computerised register, the yearly archiving on 15 January, and the
    /// one-off request for a new paraphed register. The printout sets ActifParDefaut = false, and
    /// the register request sets AjoutAutomatique = false.
    /// </summary>
    public const string CategoriePsychotropes = "Psychotropes";
    /// <summary>
    /// Three entries carry this category. The daily 9:00 fridge reading is a routine addressed to
    /// the team and asks for a comment as proof. The expired-medicine disposal recurs every 6
    /// months. The thermometer check is yearly and is left for the holder to add by hand.
    /// </summary>
    public const string CategorieBonnesPratiques = "Bonnes pratiques officinales";
    /// <summary>
    /// Five entries carry this category. The monthly visual check is a routine on day 1 at 10:00
    /// lasting 2880 minutes, which is two days. The yearly extinguisher service and the six-monthly
    /// pest control are dated. The electrical check and the first-aid kit check both set
    /// AjoutAutomatique = false. The kit check is also the only entry in the catalogue with
    /// ValidationAdmin = false.
    /// </summary>
    public const string CategorieSecurite = "Sécurité et incendie";
    /// <summary>
    /// Only the yearly scale verification uses this category, with a 30-day notice period and a
    /// comment required as proof.
    /// </summary>
    public const string CategorieMetrologie = "Métrologie";
    /// <summary>
    /// Two yearly renewals use this category, civil liability and natural-disaster cover. Both are
    /// dated (DateFixe) without a fixed month or day and have a 30-day notice period.
    /// </summary>
    public const string CategorieAssurances = "Assurances";
    /// <summary>
    /// All four entries here set ParEmploye = true. The yearly medical visit is the only periodic
    /// one. The end of trial period, the end of a fixed-term contract and the CNAS affiliation are
    /// one-off (PeriodiciteMois = 0) and set AjoutAutomatique = false, so AAjouter yields them.
    /// AAjouter re-runs its Where over Tous on each enumeration rather than caching the result.
    /// </summary>
    public const string CategoriePersonnel = "Personnel (Code du travail)";
    /// <summary>
    /// Three entries use this category. The yearly salary declaration falls on 31 January, and the
    /// CASNOS fee on 30 June. The CNAS contributions recur every 3 months anchored on 30 January,
    /// and their instruction asks the holder to switch to a monthly rhythm from ten employees
    /// upward.
    /// </summary>
    public const string CategorieSocial = "Social (CNAS / CASNOS)";
    /// <summary>
    /// Four entries use this category. The g50 entry sets MoisFixe = 0 with a 1-month period. A
    /// month outside 1–12 is the case where EcheancesReglementaires.ProchaineDateCalendaire takes
    /// the given day of the current month, or of the next month if that day has passed. For
    /// example, on 25 March with day 20 it gives 20 April, and on 10 March it gives 20 March. The
    /// two IFU entries set ActifParDefaut = false.
    /// </summary>
    public const string CategorieFiscal = "Fiscal (DGI)";
    /// <summary>
    /// Placed last in Categories, so it is displayed after every other category.
    /// </summary>
    public const string CategorieAutre = "Autre";

    /// <summary>Les catégories dans l'ordre de leur affichage.</summary>
    public static readonly IReadOnlyList<string> Categories = new[]
    {
        CategorieExercice, CategoriePsychotropes, CategorieBonnesPratiques, CategorieSecurite,
        CategorieMetrologie, CategorieAssurances, CategoriePersonnel, CategorieSocial,
        CategorieFiscal, CategorieAutre,
    };

    /// <summary>Référence du décret sur les psychotropes, forme unique.</summary>
    private const string R19379 = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196";

    /// <summary>
    /// Le catalogue complet des notices officinales, chacune avec sa référence et ce
    /// qu'il faut faire. Les notices en mode « Routine » sont des gestes répétés
    /// (fréquence, jour, heure) ; les autres sont des échéances à date.
    /// </summary>
    public static readonly IReadOnlyList<ModeleReglementaire> Tous = new List<ModeleReglementaire>
    {
        // =====================================================================
        // Exercice pharmaceutique
        // =====================================================================
        new()
        {
            // Code is the lookup key. ParCode indexes it with OrdinalIgnoreCase, so
            // Trouver("ORDRE-COTISATION") returns this entry. The Certitude "a-confirmer" falls to
            // LibelleCertitude's default arm and shows as "bonne pratique — à confirmer". That arm
            // also catches any tag that is not exactly "texte" or "probable", because the switch
            // compares case-sensitively: "Texte" gets the same label.
            Code = "ordre-cotisation",
            Categorie = CategorieExercice,
            Libelle = "Cotisation annuelle à l'Ordre des pharmaciens",
            Consigne = "Régler la cotisation au conseil régional de l'Ordre et garder le reçu.",
            Reference = "Ordre des pharmaciens (CNOP / conseil régional) — date fixée par le conseil",
            PeriodiciteMois = 12, DateFixe = true, PreavisJours = 30,
            PreuveExigee = "Commentaire", Certitude = "a-confirmer",
        },
        new()
        {
            Code = "auto-inspection",
            Categorie = CategorieExercice,
            Libelle = "Auto-contrôle « prêt pour l'inspection »",
            Consigne = "L'inspection de la pharmacie est inopinée : vérifier que tout ce qu'un inspecteur demande est à jour et présentable.",
            Etapes = new[]
            {
                "Autorisation d'exploitation et diplôme affichés / disponibles",
                "Registre des psychotropes et ordonnancier à jour, cotés et paraphés",
                "Ordonnances de psychotropes conservées (exemplaire jaune, 2 ans)",
                "Armoire des psychotropes fermée à clé",
                "Tableau des gardes et horaires affichés",
            },
            Reference = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196, art. 14 et 31 (inspections)",
            PeriodiciteMois = 6, DateFixe = true, MoisFixe = 1, JourFixe = 15, PreavisJours = 10,
            Certitude = "texte",
        },
        new()
        {
            Code = "gardes-planning",
            Categorie = CategorieExercice,
            Mode = "Routine",
            Libelle = "Vérifier le tableau des gardes du mois prochain",
            Consigne = "Contrôler les gardes attribuées par la DSP pour le mois suivant, prévoir l'équipe et mettre l'affichage à jour.",
            Reference = "Organisation des gardes par la DSP de wilaya (arrêté du 20/08/2014)",
            Frequence = "Mensuelle", JourDuMois = 25, Heure = new System.TimeSpan(10, 0, 0),
            DureeMinutes = 4320,
            Certitude = "a-confirmer",
        },

        // =====================================================================
        // Psychotropes
        // =====================================================================
        new()
        {
            Code = "psy-inventaire",
            Categorie = CategoriePsychotropes,
            Libelle = "Inventaire trimestriel des psychotropes",
            Consigne = "Inventaire physique des psychotropes, rapproché du registre. Celui du 31 décembre vaut aussi inventaire annuel.",
            Etapes = new[]
            {
                "Compter physiquement chaque psychotrope en stock",
                "Rapprocher du registre des entrées et de l'ordonnancier",
                "Justifier tout écart auprès de la commission de wilaya (art. 36)",
                "Envoyer une copie à la commission de wilaya et une à la commission nationale",
            },
            Reference = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196, art. 35 et 36",
            PeriodiciteMois = 3, DateFixe = true, MoisFixe = 3, JourFixe = 31, PreavisJours = 10,
            PreuveExigee = "Commentaire", Certitude = "texte",
        },
        new()
        {
            Code = "psy-registre-impression",
            Categorie = CategoriePsychotropes,
            Mode = "Routine",
            Libelle = "Imprimer et signer le registre informatisé des psychotropes",
            Consigne = "Registre tenu sur informatique : impression QUOTIDIENNE, signée et archivée 5 ans, sans blanc ni rature. À activer seulement si le registre est informatisé.",
            Reference = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196, art. 32",
            Frequence = "Quotidienne", Heure = new System.TimeSpan(19, 0, 0), DureeMinutes = 120,
            ActifParDefaut = false, Certitude = "texte",
        },
        new()
        {
            Code = "psy-archivage",
            Categorie = CategoriePsychotropes,
            Libelle = "Archivage des registres et ordonnances de psychotropes",
            Consigne = "Classer les registres et ordonnanciers clos (à garder 5 ans après leur clôture) et les ordonnances (exemplaire jaune, 2 ans). Ne détruire que ce qui a dépassé ces durées.",
            Reference = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196, art. 33 et 34",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 1, JourFixe = 15, PreavisJours = 10,
            Certitude = "texte",
        },
        new()
        {
            Code = "psy-registre-paraphe",
            Categorie = CategoriePsychotropes,
            AjoutAutomatique = false,
            Libelle = "Faire coter et parapher un nouveau registre (DSP)",
            Consigne = "Le registre arrive à ses dernières pages : faire coter et parapher le suivant par la DSP de la wilaya avant qu'il ne soit plein.",
            Reference = "Décret exécutif n° 19-379 du 31/12/2019 (psychotropes), modifié par le décret n° 21-196, art. 34",
            PeriodiciteMois = 0, PreavisJours = 15, Certitude = "texte",
        },

        // =====================================================================
        // Bonnes pratiques officinales (chaîne du froid, déchets, matériel)
        // =====================================================================
        new()
        {
            Code = "froid-releve",
            Categorie = CategorieBonnesPratiques,
            Mode = "Routine",
            Libelle = "Relevé des températures du réfrigérateur (2–8 °C)",
            Consigne = "Relever les températures mini/maxi du réfrigérateur et les noter.",
            Etapes = new[]
            {
                "Lire les températures mini et maxi",
                "Les noter sur la fiche de suivi, puis remettre le thermomètre à zéro",
                "Hors de 2–8 °C : isoler les produits concernés et prévenir le titulaire",
            },
            Reference = "Chaîne du froid — bonne pratique (aucun texte algérien chiffré retrouvé)",
            Frequence = "Quotidienne", Heure = new System.TimeSpan(9, 0, 0), DureeMinutes = 120,
            Destinataire = "equipe",
            PreuveExigee = "Commentaire", Certitude = "a-confirmer",
        },
        new()
        {
            Code = "perimes-elimination",
            Categorie = CategorieBonnesPratiques,
            Libelle = "Élimination des médicaments périmés (déchets de soins)",
            Consigne = "Remettre les périmés isolés à la filière des déchets d'activités de soins (prestataire agréé) et garder le bordereau. Les psychotropes périmés suivent la même réglementation.",
            Reference = "Loi n° 01-19 du 12/12/2001 ; décret exécutif n° 03-478 du 09/12/2003 ; décret 19-379, art. 13",
            PeriodiciteMois = 6, PreavisJours = 15, PreuveExigee = "Commentaire", Certitude = "probable",
        },
        new()
        {
            Code = "thermometre-etalonnage",
            Categorie = CategorieBonnesPratiques,
            AjoutAutomatique = false,
            Libelle = "Contrôle du thermomètre du réfrigérateur",
            Consigne = "Vérifier le thermomètre (piles, comparaison avec un thermomètre de référence) ou le remplacer.",
            Reference = "Chaîne du froid — bonne pratique",
            PeriodiciteMois = 12, PreavisJours = 15, Certitude = "a-confirmer",
        },

        // =====================================================================
        // Sécurité et incendie
        // =====================================================================
        new()
        {
            Code = "extincteurs",
            Categorie = CategorieSecurite,
            Libelle = "Vérification annuelle des extincteurs",
            Consigne = "Faire vérifier (ou recharger) les extincteurs par un prestataire ; contrôler l'étiquette de la dernière vérification.",
            Reference = "Prévention incendie des établissements recevant du public (ordonnance n° 76-04 du 20/02/1976) — rythme annuel d'usage, à confirmer auprès de la protection civile",
            PeriodiciteMois = 12, PreavisJours = 30, PreuveExigee = "Commentaire", Certitude = "a-confirmer",
        },
        new()
        {
            Code = "extincteurs-visuel",
            Categorie = CategorieSecurite,
            Mode = "Routine",
            Libelle = "Contrôle visuel des extincteurs et des issues",
            Consigne = "Extincteurs à leur place, accessibles, plombés, manomètre au vert ; issues et passages dégagés.",
            Reference = "Prévention incendie — bonne pratique",
            Frequence = "Mensuelle", JourDuMois = 1, Heure = new System.TimeSpan(10, 0, 0),
            DureeMinutes = 2880, Destinataire = "equipe",
            Certitude = "a-confirmer",
        },
        new()
        {
            Code = "deratisation",
            Categorie = CategorieSecurite,
            Libelle = "Dératisation / désinsectisation",
            Consigne = "Intervention d'un prestataire agréé (local et réserve) ; garder l'attestation.",
            Reference = "Hygiène des locaux — bureau d'hygiène communal ; rythme à confirmer",
            PeriodiciteMois = 6, PreavisJours = 15, PreuveExigee = "Commentaire", Certitude = "a-confirmer",
        },
        new()
        {
            Code = "installation-electrique",
            Categorie = CategorieSecurite,
            AjoutAutomatique = false,
            Libelle = "Vérification de l'installation électrique",
            Consigne = "Contrôle par un électricien qualifié (tableau, prises, éclairage de sécurité).",
            Reference = "Sécurité des établissements recevant du public — rythme à confirmer",
            PeriodiciteMois = 12, PreavisJours = 30, Certitude = "a-confirmer",
        },
        new()
        {
            Code = "trousse-secours",
            Categorie = CategorieSecurite,
            AjoutAutomatique = false,
            Libelle = "Contrôle de la trousse de premiers secours",
            Consigne = "Compléter la trousse et remplacer ce qui est périmé.",
            Reference = "Bonne pratique",
            PeriodiciteMois = 6, PreavisJours = 7, Destinataire = "equipe",
            ValidationAdmin = false, Certitude = "a-confirmer",
        },

        // =====================================================================
        // Métrologie & Assurances
        // =====================================================================
        new()
        {
            Code = "balance-verification",
            Categorie = CategorieMetrologie,
            Libelle = "Vérification périodique de la balance (ONML)",
            Consigne = "Faire vérifier la balance de préparation par l'Office national de métrologie légale et garder le certificat.",
            Reference = "Loi n° 17-09 (métrologie) ; arrêté du 15/06/1992 (instruments de pesage) — fréquence à confirmer auprès de l'ONML",
            PeriodiciteMois = 12, PreavisJours = 30, PreuveExigee = "Commentaire", Certitude = "a-confirmer",
        },
        new()
        {
            Code = "assurance-rc",
            Categorie = CategorieAssurances,
            Libelle = "Renouvellement de l'assurance responsabilité civile professionnelle",
            Consigne = "Renouveler le contrat avant son échéance et ranger l'attestation (n° de police dans les notes).",
            Reference = "Ordonnance n° 95-07 du 25/01/1995, art. 167 (obligation) et 184 (sanction)",
            PeriodiciteMois = 12, DateFixe = true, PreavisJours = 30, PreuveExigee = "Commentaire",
            Certitude = "probable",
        },
        new()
        {
            Code = "assurance-catnat",
            Categorie = CategorieAssurances,
            Libelle = "Renouvellement de l'assurance catastrophes naturelles (CAT-NAT)",
            Consigne = "Renouveler le contrat CAT-NAT (local et contenu) avant son échéance.",
            Reference = "Ordonnance n° 03-12 du 26/08/2003 ; décret exécutif n° 04-268",
            PeriodiciteMois = 12, DateFixe = true, PreavisJours = 30, PreuveExigee = "Commentaire",
            Certitude = "texte",
        },

        // =====================================================================
        // Personnel (Code du travail)
        // =====================================================================
        new()
        {
            Code = "visite-medicale",
            Categorie = CategoriePersonnel,
            ParEmploye = true,
            Libelle = "Visite médicale périodique (médecine du travail)",
            Consigne = "Prendre rendez-vous auprès de la médecine du travail et garder la fiche d'aptitude.",
            Reference = "Loi n° 88-07 du 26/01/1988 ; décret exécutif n° 93-120 du 15/05/1993 — rythme annuel à confirmer",
            PeriodiciteMois = 12, PreavisJours = 30, Certitude = "probable",
        },
        new()
        {
            Code = "fin-periode-essai",
            Categorie = CategoriePersonnel,
            ParEmploye = true,
            AjoutAutomatique = false,
            Libelle = "Fin de période d'essai",
            Consigne = "Décider de la confirmation (ou non) avant la fin de la période d'essai.",
            Reference = "Loi n° 90-11 du 21/04/1990, art. 18",
            PeriodiciteMois = 0, PreavisJours = 15, Certitude = "probable",
        },
        new()
        {
            Code = "fin-cdd",
            Categorie = CategoriePersonnel,
            ParEmploye = true,
            AjoutAutomatique = false,
            Libelle = "Fin de contrat à durée déterminée",
            Consigne = "Décider du renouvellement ou de la fin du CDD et préparer les documents.",
            Reference = "Loi n° 90-11 du 21/04/1990",
            PeriodiciteMois = 0, PreavisJours = 30, Certitude = "probable",
        },
        new()
        {
            Code = "cnas-affiliation",
            Categorie = CategoriePersonnel,
            ParEmploye = true,
            AjoutAutomatique = false,
            Libelle = "Affiliation CNAS d'un nouveau salarié",
            Consigne = "Déclarer le salarié à la CNAS dans les 10 jours qui suivent son embauche (date = embauche + 10 jours).",
            Reference = "Loi n° 83-14 du 02/07/1983, art. 10",
            PeriodiciteMois = 0, PreavisJours = 7, Certitude = "probable",
        },

        // =====================================================================
        // Social (CNAS / CASNOS)
        // =====================================================================
        new()
        {
            Code = "das",
            Categorie = CategorieSocial,
            Libelle = "Déclaration annuelle des salaires (DAS) à la CNAS",
            Consigne = "Télédéclarer la DAS de l'année écoulée.",
            Reference = "Loi n° 83-14 du 02/07/1983, art. 14 — au plus tard le 31 janvier, en télédéclaration",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 1, JourFixe = 31, PreavisJours = 15,
            Certitude = "texte",
        },
        new()
        {
            Code = "cnas-cotisations",
            Categorie = CategorieSocial,
            Libelle = "Déclaration et paiement des cotisations CNAS",
            Consigne = "Moins de 10 salariés : trimestriel ; 10 et plus : mensuel (réglez alors le rythme sur « Mensuelle »). Le délai après la période est à confirmer auprès de votre agence CNAS.",
            Reference = "Loi n° 83-14 du 02/07/1983, art. 21",
            PeriodiciteMois = 3, DateFixe = true, MoisFixe = 1, JourFixe = 30, PreavisJours = 10,
            Certitude = "a-confirmer",
        },
        new()
        {
            Code = "casnos",
            Categorie = CategorieSocial,
            Libelle = "Cotisation CASNOS du titulaire",
            Consigne = "Régler la cotisation annuelle de non-salarié à la CASNOS.",
            Reference = "CASNOS — non-salariés non agricoles : au plus tard le 30 juin",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 6, JourFixe = 30, PreavisJours = 30,
            Certitude = "texte",
        },

        // =====================================================================
        // Fiscal (DGI)
        // =====================================================================
        new()
        {
            Code = "g50",
            Categorie = CategorieFiscal,
            Libelle = "Déclaration mensuelle G50",
            Consigne = "Déclarer et payer la G50 (TVA, IRG salaires, TLS) du mois écoulé, sur Jibayatic. Un 20 férié reporte au premier jour ouvrable.",
            Reference = "G50 : du 1er au 20 du mois suivant ; télédéclaration obligatoire au réel (loi de finances 2026, art. 111)",
            PeriodiciteMois = 1, DateFixe = true, MoisFixe = 0, JourFixe = 20, PreavisJours = 5,
            Certitude = "texte",
        },
        new()
        {
            Code = "bilan-annuel",
            Categorie = CategorieFiscal,
            Libelle = "Déclarations annuelles (bilan G4/G11, G29, G1)",
            Consigne = "Préparer avec le comptable les déclarations annuelles de l'exercice écoulé. La DGI proroge souvent ces dates : corrigez l'échéance selon l'avis de l'année.",
            Reference = "Code des impôts directs — date légale à confirmer (prorogée au 30/06 en 2026)",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 4, JourFixe = 30, PreavisJours = 30,
            Certitude = "a-confirmer",
        },
        new()
        {
            Code = "ifu-g12",
            Categorie = CategorieFiscal,
            Libelle = "IFU : déclaration prévisionnelle G12",
            Consigne = "Seulement au régime de l'IFU (chiffre d'affaires ≤ 8 M DA). Paiement : 50 % au dépôt, puis 25 % en septembre et 25 % en décembre.",
            Reference = "Impôt forfaitaire unique — G12 au 30 juin (prorogée au 30/09 en 2026)",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 6, JourFixe = 30, PreavisJours = 30,
            ActifParDefaut = false, Certitude = "probable",
        },
        new()
        {
            Code = "ifu-g12bis",
            Categorie = CategorieFiscal,
            Libelle = "IFU : déclaration définitive G12 bis",
            Consigne = "Seulement au régime de l'IFU.",
            Reference = "Impôt forfaitaire unique — G12 bis au 20 janvier",
            PeriodiciteMois = 12, DateFixe = true, MoisFixe = 1, JourFixe = 20, PreavisJours = 15,
            ActifParDefaut = false, Certitude = "probable",
        },
    };

    /// <summary>
    /// Static field initialisers run in declaration order, so Tous is already built when this index
    /// is created; if this field were moved above Tous, Tous would still be null here and the type
    /// initialiser would fail. ToDictionary throws on a duplicate key, and under OrdinalIgnoreCase
    /// two codes that differ only in letter case count as duplicates, so every Code must be unique
    /// ignoring case. Trouver returns null for both a null code and an unknown one: Trouver("G50")
    /// finds the g50 entry, while Trouver("g-50") gives null.
    /// </summary>
    private static readonly Dictionary<string, ModeleReglementaire> ParCode = Tous
        .ToDictionary(m => m.Code, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>La notice de ce code, ou null s'il n'est pas au catalogue.</summary>
    public static ModeleReglementaire? Trouver(string? code)
        => code != null && ParCode.TryGetValue(code, out var m) ? m : null;

    /// <summary>
    /// Les notices que le titulaire ajoute lui-même : celles qui ne sont pas ajoutées
    /// automatiquement.
    /// </summary>
    public static IEnumerable<ModeleReglementaire> AAjouter => Tous.Where(m => !m.AjoutAutomatique);

    /// <summary>« a-confirmer » → le libellé de la certitude pour l'écran.</summary>
    public static string LibelleCertitude(string certitude) => certitude switch
    {
        "texte" => "texte de référence",
        "probable" => "référence probable",
        _ => "bonne pratique — à confirmer",
    };
}
