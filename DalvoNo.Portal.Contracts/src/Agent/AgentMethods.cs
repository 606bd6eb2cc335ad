/*
 * Holds the command names of the agent protocol as string constants, one per command, each value
 * written in a dotted "area.action" form. Because they are C# const fields, every assembly
 * compiled against this class gets the text copied in at build time. Changing a value only reaches
 * a consumer once that consumer is rebuilt. The value is the wire text, and it does not always
 * follow the constant's name, so read the string itself rather than deriving it from the
 * identifier.
 */
namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>Noms des méthodes portées par l'enveloppe de commande du protocole agent.</summary>
public static class AgentMethods
{
    /// <summary>
    /// "ping" is the only value in this class with no dot and no area part.
    /// </summary>
    public const string Ping = "ping";
    /// <summary>
    /// The action after the dot is written in English camelCase here, while the other "stock."
    /// command, StockRetourParCodeBarre, uses French ("retourParCodeBarre"). The area prefix alone
    /// does not tell which language the action is in.
    /// </summary>
    public const string StockGetByBarcode = "stock.getByBarcode";
    public const string DashboardGet = "dashboard.get";
    public const string AlertesGet = "alertes.get";
    public const string SecurityPinLogin = "security.pinLogin";
    public const string SecurityPinRequis = "security.pinRequis";
    public const string InventairesList = "inventaires.list";
    public const string InventaireValiderComptage = "inventaire.validerComptage";
    public const string SessionsOuvertes = "sessions.ouvertes";
    /// <summary>
    /// This value has three dot-separated segments ("vente", "libre", "creer"), so the number of
    /// parts varies from one ("ping") to three. Code that splits a name on '.' cannot assume
    /// exactly two parts.
    /// </summary>
    public const string VenteLibreCreer = "vente.libre.creer";
    public const string FournisseursList = "fournisseurs.list";
    public const string CommandeSuggestions = "commande.suggestions";
    /// <summary>
    /// The area follows the grammatical number of the constant name here: "commandes.list" for the
    /// list, but "commande.detail", "commande.creer" and so on for single-order actions.
    /// </summary>
    public const string CommandesList = "commandes.list";
    public const string CommandeDetail = "commande.detail";
    public const string CommandeCreer = "commande.creer";
    public const string CommandeTransmettre = "commande.transmettre";
    public const string CommandeFournisseurEntete = "commande.fournisseurEntete";
    public const string ProduitCentraleDetail = "produit.centraleDetail";
    public const string BesoinsManquants = "besoins.manquants";
    public const string BesoinMarquerCommande = "besoin.marquerCommande";
    public const string CommandesClientsList = "commandesClients.list";
    public const string CommandeClientStatut = "commandeClient.statut";
    public const string CommandeStatut = "commande.statut";
    public const string CommandeSupprimer = "commande.supprimer";
    public const string CommandeRapprochement = "commande.rapprochement";
    /// <summary>
    /// Two three-segment values live under "commande.": "commande.entrees.candidates" and
    /// "commande.entree.lier"/"commande.entree.delier". The middle segment is plural for the first
    /// and singular for the other two.
    /// </summary>
    public const string CommandeEntreesCandidates = "commande.entrees.candidates";
    public const string CommandeEntreeLier = "commande.entree.lier";
    public const string CommandeEntreeDelier = "commande.entree.delier";
    /// <summary>
    /// The segment order differs from the constant name: the name reads Commande-Reporter-Bonus,
    /// but the value is "commande.bonus.reporter".
    /// </summary>
    public const string CommandeReporterBonus = "commande.bonus.reporter";
    public const string FactureExtraire = "facture.extraire";
    public const string ProduitProvisionnerPhoto = "produit.provisionnerPhoto";
    public const string IaQuota = "ia.quota";
    public const string VentesList = "ventes.list";
    public const string VenteDetail = "vente.detail";
    public const string InstancesList = "instances.list";
    public const string ProduitManquantCommande = "produitManquant.commande";
    public const string InstanceModifier = "instance.modifier";
    public const string InstanceNotesVocales = "instance.notesVocales";
    public const string InstanceNoteVocaleAudio = "instance.noteVocaleAudio";
    public const string InstanceNoteVocaleAjouter = "instance.noteVocaleAjouter";
    public const string InstanceNoteVocaleSupprimer = "instance.noteVocaleSupprimer";
    public const string ClientNotes = "client.notes";
    public const string ClientNoteAjouter = "client.noteAjouter";
    public const string ClientNoteSupprimer = "client.noteSupprimer";
    public const string ClientNoteVocaleAudio = "client.noteVocaleAudio";
    public const string ClientNoteVocaleAjouter = "client.noteVocaleAjouter";
    public const string ClientNoteVocaleSupprimer = "client.noteVocaleSupprimer";
    /// <summary>
    /// The value carries a segment, "miennes", that is absent from the constant name Taches.
    /// </summary>
    public const string Taches = "taches.miennes";
    public const string TachesSuivi = "taches.suivi";
    /// <summary>
    /// The constant is singular (TacheDetail), but the value keeps the plural area "taches.", like
    /// TacheGeste and TacheCreer below. This differs from pairs such as
    /// CommandeDetail/"commande.detail".
    /// </summary>
    public const string TacheDetail = "taches.detail";
    public const string TacheGeste = "taches.geste";
    public const string TacheCreer = "taches.creer";
    public const string CaisseOuvrirTiroir = "caisse.ouvrirTiroir";
    public const string VenteReimprimerTicket = "vente.reimprimerTicket";
    public const string CaisseOperationAjouter = "caisse.operationAjouter";
    public const string CaisseOperationsAnnulables = "caisse.operationsAnnulables";
    public const string CaisseOperationAnnuler = "caisse.operationAnnuler";
    public const string CommandeClientCreer = "commandeClient.creer";
    public const string ServicesList = "services.list";
    public const string PreparationsEnAttente = "preparations.enAttente";
    /// <summary>
    /// This shares the "stock." area with StockGetByBarcode and StockLotsList but uses a French
    /// action name.
    /// </summary>
    public const string StockRetourParCodeBarre = "stock.retourParCodeBarre";
    public const string VenteControleDci = "vente.controleDci";
    public const string ProduitsProvisionnerLot = "produits.provisionnerLot";
    /// <summary>
    /// This differs from the previous value only by the trailing "Relaye", so the two must not be
    /// confused when matching names.
    /// </summary>
    public const string ProduitsProvisionnerLotRelaye = "produits.provisionnerLotRelaye";
    public const string InstanceCreer = "instance.creer";
    public const string RejetsList = "rejets.list";
    public const string EntreesList = "entrees.list";
    public const string EntreeDetail = "entree.detail";
    public const string ReclamationsList = "reclamations.list";
    public const string ClientsList = "clients.list";
    public const string LotsSortiesList = "lotsSorties.list";
    public const string ProduitSurvol = "produit.survol";
    public const string VentesManuellesList = "ventesManuelles.list";
    public const string PeremptionList = "peremption.list";
    public const string FacturesVenteList = "facturesVente.list";
    public const string PreparationsList = "preparations.list";
    public const string OrdonnancierList = "ordonnancier.list";
    public const string AchatsList = "achats.list";
    public const string RetoursList = "retours.list";
    public const string RegularisationsList = "regularisations.list";
    public const string InventairesJournal = "inventaires.journal";
    public const string TransfertsList = "transferts.list";
    public const string AchatsClientList = "achatsClient.list";
    public const string ProduitsAbimesList = "produitsAbimes.list";
    public const string ProduitsPerimesList = "produitsPerimes.list";
    public const string EchangesEnvoyesList = "echangesEnvoyes.list";
    public const string EchangesRecusList = "echangesRecus.list";
    public const string SoldesEchangesList = "soldesEchanges.list";
    public const string CreancesList = "creances.list";
    public const string SoldesFournisseursList = "soldesFournisseurs.list";
    /// <summary>
    /// The constant name drops "Caisse", but the value is "sessionsCaisse.list". It is a different
    /// area from "sessions.ouvertes" (SessionsOuvertes). The same holds for SessionDetail
    /// ("sessionCaisse.detail").
    /// </summary>
    public const string SessionsList = "sessionsCaisse.list";
    public const string SessionDetail = "sessionCaisse.detail";
    public const string ProduitsList = "produits.list";
    /// <summary>
    /// This value ends in "lots" rather than the ".list" suffix used by most list commands, so a
    /// ".list" suffix is not a reliable marker of a list command.
    /// </summary>
    public const string StockLotsList = "stock.lots";
    public const string CreditsClientsList = "creditsClients.list";
    public const string ClientMouvementsList = "clientMouvements.list";
    public const string RechercheSchema = "recherche.schema";
    public const string ChifaFacturesList = "chifaFactures.list";
    public const string ChifaFactureDetail = "chifaFacture.detail";
    public const string ChifaBordereauxList = "chifaBordereaux.list";
    public const string ChifaBordereauDetail = "chifaBordereau.detail";
    public const string ChifaBordereauSuivi = "chifaBordereau.suivi";
    public const string ChifaBordereauRejets = "chifaBordereau.rejets";
    public const string ChifaBeneficiairesList = "chifaBeneficiaires.list";
    public const string ChifaBeneficiaireDetail = "chifaBeneficiaire.detail";
    public const string ChifaFacturesCmList = "chifaFacturesCm.list";
    public const string ChifaFactureCmDetail = "chifaFactureCm.detail";
    public const string ChifaMedicamentsList = "chifaMedicaments.list";
    public const string ChifaMedicamentDetail = "chifaMedicament.detail";
    /// <summary>
    /// The constant name has no verb, but the value ends in ".get": "chifaStats.get".
    /// </summary>
    public const string ChifaStats = "chifaStats.get";
    /// <summary>
    /// From here through StatsValeurStock, every value shares the "stats." area followed by a
    /// camelCase report name.
    /// </summary>
    public const string StatsVentes = "stats.ventes";
    public const string StatsBenefice = "stats.benefice";
    public const string StatsAchats = "stats.achats";
    public const string StatsDettes = "stats.dettes";
    public const string StatsStock = "stats.stock";
    public const string StatsComptabilite = "stats.comptabilite";
    public const string StatsGrandLivre = "stats.grandLivre";
    public const string StatsControles = "stats.controles";
    public const string StatsAssortiment = "stats.assortiment";
    public const string StatsEmployes = "stats.employes";
    public const string StatsTresorerie = "stats.tresorerie";
    public const string StatsClientsFournisseurs = "stats.clientsFournisseurs";
    public const string StatsClientsChroniques = "stats.clientsChroniques";
    public const string StatsAnalyse = "stats.analyse";
    public const string StatsComparaisonMois = "stats.comparaisonMois";
    public const string StatsCaDetaille = "stats.caDetaille";
    public const string StatsBoitesVendues = "stats.boitesVendues";
    public const string StatsTableauBord = "stats.tableauBord";
    public const string StatsPerfEmploye = "stats.perfEmploye";
    public const string StatsStockPeremption = "stats.stockPeremption";
    public const string StatsValeurStock = "stats.valeurStock";
    public const string EchangeEnLigneAccepter = "echangeEnLigne.accepter";
    public const string EchangeEnLigneRefuser = "echangeEnLigne.refuser";
    /// <summary>
    /// Like "stock.lots", this list command has no ".list" suffix: the value is
    /// "echangesEnLigne.entrants".
    /// </summary>
    public const string EchangesEnLigneEntrantsList = "echangesEnLigne.entrants";
    public const string EchangesEnLigneReveil = "echangesEnLigne.reveil";
    /// <summary>
    /// Three-segment value under the "boutique." area, as are BoutiqueCommandeStatut and
    /// BoutiqueVitrinePublier. BoutiqueReveil has two segments.
    /// </summary>
    public const string BoutiqueCommandesList = "boutique.commandes.list";
    public const string BoutiqueCommandeStatut = "boutique.commande.statut";
    public const string BoutiqueVitrinePublier = "boutique.vitrine.publier";
    public const string BoutiqueReveil = "boutique.reveil";
    public const string EmployesList = "employes.list";
    public const string EmployeDetail = "employe.detail";
    public const string EmployeEnregistrer = "employe.enregistrer";
    public const string EmployeSupprimer = "employe.supprimer";
    public const string EmployeRole = "employe.role";
    public const string EmployeExceptions = "employe.exceptions";
    public const string PermissionsCatalogue = "permissions.catalogue";
    public const string RolesList = "roles.list";
    public const string RoleEnregistrer = "role.enregistrer";
    public const string RoleSupprimer = "role.supprimer";
    public const string CongesList = "conges.list";
    public const string CongeEnregistrer = "conge.enregistrer";
    public const string CongeSupprimer = "conge.supprimer";
    public const string FichesPaieList = "fichesPaie.list";
    public const string FichePaieDetail = "fichePaie.detail";
    public const string FichePaieEnregistrer = "fichePaie.enregistrer";
    public const string FichePaieSupprimer = "fichePaie.supprimer";
    public const string EmploiDuTempsList = "emploiDuTemps.list";
    public const string JourTravailEnregistrer = "jourTravail.enregistrer";
    public const string JourTravailSupprimer = "jourTravail.supprimer";
    public const string LotAjusterQte = "lot.ajusterQte";
    public const string LotFauxStock = "lot.fauxStock";
    public const string LotModifierLigne = "lot.modifierLigne";
    public const string EntreeCloturer = "entree.cloturer";
    public const string BlocagesVenteList = "blocagesVente.list";
    public const string BlocageVenteEnregistrer = "blocageVente.enregistrer";
    public const string BlocageVenteLever = "blocageVente.lever";
    /// <summary>
    /// The area stays plural ("notificationRegles.") for the save action too. Most other save
    /// actions use a singular area, such as "employe.enregistrer" and "role.enregistrer".
    /// </summary>
    public const string NotificationReglesList = "notificationRegles.list";
    public const string NotificationReglesEnregistrer = "notificationRegles.enregistrer";
    public const string NotificationCiblesRecherche = "notificationCibles.recherche";
    public const string VignettesCibles = "vignettes.cibles";
    public const string VignettesAnalyser = "vignettes.analyser";
    public const string VignettesImporter = "vignettes.importer";
    /// <summary>
    /// "facture.analyser" and "facture.extraire" (FactureExtraire) are separate commands under the
    /// same area.
    /// </summary>
    public const string FactureAnalyser = "facture.analyser";
    public const string FactureProduits = "facture.produits";
    public const string FactureCreerEntree = "facture.creerEntree";
}
