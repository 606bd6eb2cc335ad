using System.Collections.Generic;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// Formation rapide — ce que l'employé LIT, en parallèle de la vidéo qu'il regarde.
///
/// Dix leçons, dans l'ordre d'une journée de pharmacie : se repérer →
/// déclarer le poste et sa caisse → ouvrir la caisse le matin → trouver un
/// produit → réceptionner du stock → vendre au comptoir → vendre en CHIFA →
/// les clients et leurs crédits → fermer la caisse le soir → et ensuite :
/// l'assistant et la signalisation.
///
/// Chaque leçon relie le TEXTE à l'ÉCRAN et à l'AIDE UTILISATEUR (codes HT-…).
/// </summary>
public static class FormationRapide
{
    /// <summary>
    /// Les leçons, dans l'ordre d'une journée.
    /// </summary>
    public static IReadOnlyList<Lecon> Lecons { get; } = new List<Lecon>
    {
        new(1,
            "Se repérer dans DalvoNo",
            "Trois gestes suffisent à atteindre n'importe quel écran de l'application.",
            clics:
            [
                "La barre latérale, à gauche, liste les sections : Produits, Fourn…, Clients, Stock, Sorties, CHIFA, Trésorerie, Employés, Statistiques, Paramètres. Cliquer une section déroule ses écrans ; cliquer un écran l'ouvre dans un onglet.",
                "Cette page d'accueil EST la zone de travail quand aucun onglet n'est ouvert. Le logo SP, en haut de la barre latérale, la rappelle par-dessus les onglets ; « Retour aux onglets » la referme.",
                "Le champ « Rechercher une vue ou une action… », en bas à gauche, ouvre n'importe quel écran par son nom : taper « vente », « rejets », « inventaire », puis [Entrée]. Il connaît aussi « Nouvelle vente », « Nouvelle entrée fournisseur »…",
                "La barre d'état, tout en bas, dit l'essentiel : état de la synchronisation, caisse ouverte ou fermée, employé connecté, zoom et version.",
                "[Ctrl] + [+] agrandit l'affichage, [Ctrl] + [−] le réduit, [Ctrl] + [0] revient à 100 %. Le réglage est gardé pour ce poste.",
            ],
            helpCodes: ["HT-GEN-003", "HT-GEN-004", "HT-GEN-006"],
            illustrationPath: "accueil.png",
            annotations:
            [
                new AnnotationCapture(1, "Les sections de l'application", 27, 265, 62, 330, 215),
                new AnnotationCapture(2, "Ouvrir un écran par son nom", 110, 681, 150, 560, 285),
                new AnnotationCapture(3, "L'état de la caisse", 818, 74, 1062, 165, 205),
            ]),

        new(2,
            "Déclarer ce poste et sa caisse",
            "L'application doit savoir sur quel PC elle tourne, et s'il tient un tiroir-caisse.",
            clics:
            [
                "Paramètres ▸ Postes, puis « Nouveau poste ». Le PC est reconnu tout seul par le numéro de série de son disque : rien à saisir dans la colonne « PC ».",
                "Remplir « Désignation » (par exemple : Comptoir 1) et « Description ».",
                "Cocher « Contient une caisse physique » si un tiroir-caisse est branché sur ce PC, puis saisir le « Fond de caisse ».",
                "« Préparer la caisse avec le même fond à chaque fois » évite de ressaisir le fond tous les matins.",
                "Un poste SANS caisse physique peut encaisser sur celle d'un autre : choisir la caisse dans « Encaisse sur la caisse ». Ses ventes comptent alors dans ce tiroir-là.",
            ],
            settingsTabKey: "parametres.postes",
            "Postes", "PostesView", "Postes",
            helpCodes: ["HT-PAR-002", "HT-PAR-011"],
            illustrationPath: "postes.png",
            annotations:
            [
                new AnnotationCapture(1, "Déclarer ce PC", 1215, 94, 905, 190, 250),
                new AnnotationCapture(2, "Coché = le poste tient la caisse", 1058, 175, 640, 470, 340),
            ]),

        new(3,
            "Ouvrir la caisse, le matin",
            "Sans session de caisse ouverte, aucune vente n'est possible : c'est le premier geste de la journée.",
            clics:
            [
                "Cliquer « Caisse fermée » dans la barre d'état, ou « Ouvrir session » depuis Trésorerie ▸ Journal des caisses.",
                "En multi-utilisateur, saisir son code PIN : c'est lui qui désigne la personne responsable du fond.",
                "Compter réellement la monnaie du tiroir et la saisir dans « Fond de caisse (montant compté dans le tiroir) », puis « Ouvrir la session ».",
                "Le tiroir s'ouvre : il reste à y déposer le fond déclaré. La barre d'état passe à « Caisse ouverte ».",
                "Une seule session à la fois par caisse — et sur un poste rattaché, la caisse s'ouvre depuis le poste qui la porte.",
            ],
            settingsTabKey: "tresorerie.caisses",
            "Journal des caisses", "SessionJournalView", "JournalCaisses",
            helpCodes: ["HT-TRE-001"],
            illustrationPath: "journal-caisses.png",
            annotations:
            [
                new AnnotationCapture(1, "Session ouverte sur ce poste", 237, 284, 300, 420, 300),
                new AnnotationCapture(2, "Ce que la caisse devrait contenir", 1066, 228, 820, 420, 330),
            ]),

        new(4,
            "Retrouver un produit",
            "Le catalogue descend du serveur : les produits sont déjà là, il s'agit de les retrouver.",
            clics:
            [
                "Produits ▸ Produits réunit médicaments, parapharmacie et ingrédients ; Produits ▸ Médicaments n'affiche que les médicaments.",
                "Chercher par désignation, code-barres, code CNAS, DCI, fabricant ou forme.",
                "La fiche donne le dosage, le conditionnement, le remboursement, le tarif de référence et la quantité en stock, plus l'historique des mouvements.",
                "Un produit absent n'est pas une erreur de saisie : il n'est pas encore dans le catalogue synchronisé, ou il n'a aucun lot en stock.",
                "La synchronisation du catalogue se lit dans la barre d'état : « Dernière synchronisation à HH:mm ».",
            ],
            settingsTabKey: "produits.catalogue",
            "Produits", "PrincipleProduitsView", "PrincipleProduits",
            helpCodes: ["HT-PRD-001", "HT-GEN-007"],
            illustrationPath: "produits.png",
            annotations:
            [
                new AnnotationCapture(1, "Chercher par nom, code-barres, DCI…", 126, 146, 120, 420, 360),
                new AnnotationCapture(2, "Lancer la recherche", 1247, 143, 980, 420, 250),
            ]),

        new(5,
            "Faire entrer du stock",
            "Rien ne se vend tant que la marchandise reçue n'est pas saisie : c'est l'entrée fournisseur qui crée les lots.",
            clics:
            [
                "Stock ▸ Entrées fournisseurs, puis le bouton vert « Entrée ».",
                "En-tête : fournisseur, type (bon de livraison ou facture), numéro du document, date et échéance de paiement.",
                "Une ligne par produit reçu : scanner le code-barres, puis quantité, numéro de lot, expiration, PPA, SHP, prix HT, TVA, remise et prix de vente.",
                "Vérifier les totaux (Total HT, TVA, TTC, Remise, Net) AVANT « Valider » : après validation, il faut modifier l'entrée pour corriger un prix.",
                "À la validation : un lot par ligne, le stock monte dans le dépôt, la dette du fournisseur monte du net facturé.",
            ],
            settingsTabKey: "stock.entrees",
            "Entrées fournisseurs", "EntreeFournisseurJournalView", "EntreeFournisseurJournal",
            helpCodes: ["HT-STK-003", "HT-STK-004"],
            illustrationPath: "entrees-fournisseurs.png",
            annotations:
            [
                new AnnotationCapture(1, "Saisir une réception", 1236, 94, 880, 200, 290),
                new AnnotationCapture(2, "Ce que vous devez au fournisseur", 1013, 264, 700, 470, 340),
            ]),

        new(6,
            "Vendre au comptoir",
            "La vente libre : le geste que l'on répète cent fois par jour.",
            clics:
            [
                "Sorties ▸ Ventes libres, puis le bouton vert « Vente libre » — ou taper « vente libre » dans la palette de commandes.",
                "Scanner le code-barres : la ligne s'ajoute et le lot est choisi tout seul. Sans code-barres, taper les premières lettres de la désignation, puis choisir le produit et le lot.",
                "La ligne signale ce qui compte : ⚠ PROCHE PÉREMPTION, ⚠ PSYCHOTROPE, bonus, remboursable — et une alerte s'affiche en cas d'interaction entre deux molécules du panier.",
                "[F3] encaisse en espèces (« CASH [F3] ») et ouvre le tiroir ; [F6] encaisse par TPE, avec paiement mixte possible ; [Échap] annule la vente en cours.",
                "Pour mettre la vente au crédit d'un client, le rattacher d'abord à la vente.",
            ],
            settingsTabKey: "sorties.vente_libre_saisie",
            "Vente libre", "VenteLibreView", "JournalVentes",
            helpCodes: ["HT-VNT-001", "HT-VNT-002", "HT-VNT-005", "HT-VNT-006"],
            illustrationPath: "vente-libre-saisie.png",
            annotations:
            [
                new AnnotationCapture(1, "Scanner le code-barres, ou taper le nom", 230, 148, 130, 290, 390),
                new AnnotationCapture(2, "Ce que le client doit payer", 649, 104, 400, 420, 300),
            ]),

        new(7,
            "Vendre avec la carte CHIFA",
            "Le tiers payant : la caisse paie une part, le client l'autre — et tout doit être transmis à CHIFA.",
            clics:
            [
                "Sorties ▸ Ventes CHIFA, carte insérée : le panneau affiche l'assuré, ses ayants droit et l'état d'opposition. Choisir le bénéficiaire concerné par l'ordonnance.",
                "Saisir les médicaments dans le champ « Médicament », choisir le lot, la quantité, puis la posologie.",
                "« Envoyer » transmet les lignes à CHIFA, « Signer » signe la facture avec la carte biométrique du pharmacien.",
                "Encaisser ensuite la part du client — le « Montant assuré » — dans l'encart « Versement client » : espèces, TPE, crédit total ou « Solder ».",
                "Ordonnance qu'on ne peut pas servir entièrement aujourd'hui : en faire une instance, et la servir plus tard.",
            ],
            settingsTabKey: "sorties.ventes_chifa",
            "Ventes CHIFA", "JournalVenteChifaView", "JournalVenteChifa",
            helpCodes: ["HT-CHF-001", "HT-CHF-002", "HT-CHF-004", "HT-CHF-005"],
            illustrationPath: "ventes-chifa.png",
            annotations:
            [
                new AnnotationCapture(1, "Le bénéficiaire de la carte", 300, 264, 150, 480, 300),
                new AnnotationCapture(2, "La part payée par le client", 1035, 264, 800, 480, 300),
            ]),

        new(8,
            "Les clients et leurs crédits",
            "Un client connu, c'est un crédit suivi — et un historique de délivrance.",
            clics:
            [
                "Clients ▸ Crédits clients liste les soldes : solde client, solde carte, solde famille.",
                "« ➕ » enregistre un versement sur le crédit : saisir le montant, puis « Verser ». L'opération entre dans la session de caisse en cours.",
                "« ✅ » solde tout le crédit du client, « 💳 » celui de tous les ayants droit de la carte CHIFA, « 👪 » celui de la famille.",
                "Un solde négatif veut dire que la pharmacie doit de l'argent au client : le dialogue passe alors en « Rembourser au client ».",
                "Un versement peut aussi se saisir en pleine vente, dans l'encart « Versement client ».",
            ],
            settingsTabKey: "clients.credits",
            "Crédits clients", "ClientCreditView", "ClientsCredit",
            helpCodes: ["HT-CLI-001", "HT-CLI-003"],
            illustrationPath: "credits-clients.png",
            annotations:
            [
                new AnnotationCapture(1, "Encaisser un versement", 70, 256, 120, 400, 290),
                new AnnotationCapture(2, "Ce que le client doit", 958, 228, 760, 400, 290),
            ]),

        new(9,
            "Fermer la caisse, le soir",
            "Un comptage à l'aveugle : celui qui compte le tiroir ne voit aucun montant de la session.",
            clics:
            [
                "Compter physiquement le tiroir, puis cliquer « Caisse ouverte » dans la barre d'état, ou « Fermer session ».",
                "Le tiroir s'ouvre avant toute saisie. La fenêtre ne rappelle que la caisse, qui a ouvert la session et quand — aucun montant.",
                "Saisir le « Montant total compté dans le tiroir », puis « Clôturer la session ». Un champ vide n'est pas lu comme zéro : c'est volontaire.",
                "Aucun écart n'est montré à l'employé. Le fond, les recettes, le total TPE et la différence se lisent dans le journal des caisses, et le récapitulatif part au pharmacien.",
                "Première cause d'écart apparent : la répartition espèces / TPE. Vérifier les encaissements par carte avant de s'inquiéter.",
            ],
            settingsTabKey: "tresorerie.caisses",
            "Journal des caisses", "SessionJournalView", "JournalCaisses",
            helpCodes: ["HT-TRE-003", "HT-TRE-006"],
            illustrationPath: "journal-caisses.png",
            annotations:
            [
                new AnnotationCapture(1, "Le tiroir compté à la clôture", 1146, 228, 560, 430, 330),
                new AnnotationCapture(2, "L'écart, visible ici seulement", 1226, 228, 930, 520, 320),
            ]),

        new(10,
            "Et après : demander plutôt que chercher",
            "L'application sait expliquer ses propres écrans — et signaler ce qui ne va pas.",
            clics:
            [
                "Le bouton « Assistant » de la page d'accueil répond aux questions « comment faire » et propose d'ouvrir l'écran concerné. Il explique, il n'encaisse pas et ne supprime rien.",
                "On peut aussi lui demander un chiffre : « combien j'ai de paracétamol en stock ? ».",
                "« Signaler un problème », dans la barre d'état, envoie au pharmacien le contexte complet — capture d'écran comprise, collée par [Ctrl] + [V].",
                "La section Statistiques donne le chiffre d'affaires, le bénéfice, la trésorerie et l'état du stock, jour par jour.",
                "Cette formation reste ouvrable à tout moment : taper « Premier démarrage » dans la palette de commandes.",
            ],
            settingsTabKey: "accueil.assistant",
            "Assistant", "AssistantView", "Assistant",
            helpCodes: ["HT-GEN-010", "HT-GEN-011", "HT-GEN-008"],
            illustrationPath: "accueil.png",
            annotations:
            [
                new AnnotationCapture(1, "Poser une question à l'assistant", 985, 74, 1058, 200, 215),
                new AnnotationCapture(2, "Signaler un problème", 1218, 681, 900, 560, 290),
            ]),
    };
}
