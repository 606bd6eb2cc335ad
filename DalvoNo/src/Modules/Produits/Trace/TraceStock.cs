/*
 * Rebuilds a product's stock card from raw stock transactions and the source documents behind
 * them, and checks that stored lot figures agree with those transactions. Composer indexes lots
 * and documents by key, then turns each transaction into a MouvementTrace through Decrire. Decrire
 * hands exits to DecrireSortie, builds generic rows through Avec and claims adjustment documents
 * through Apparier. Composer then sorts the rows and computes running balances per lot and for the
 * whole product. Controler works separately on the same lots and transactions and reports
 * discrepancies as AnomalieTrace entries. The remaining helpers turn a family or quantity into
 * labels, tones and category tests for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace
{
    /// <summary>
    /// Reconstitution d'une fiche de stock à partir des traces du système.
    ///
    /// Il n'existe pas de journal des mouvements récapitulé : la trace est constituée du
    /// registre des transactions et des pièces qui l'ont produit.
    ///
    /// Le document mentionné renvoie à la pièce qui a produit la transaction.
    ///
    /// La trace est construite comme un moteur : faits, dérivés recomposables et constat — rien ne
    /// s'écrit deux fois en deux endroits.
    /// </summary>
    public static class TraceStock
    {
        /// <summary>
        /// View names put into PieceCible targets so the caller can open the document behind a
        /// movement; each is paired with that document's id (entry, inventory, avoir, or the exit
        /// id for instances).
        /// </summary>
        public const string VueEntreeFournisseur = "EntreeFournisseurView";
        public const string VueInventaire = "InventaireView";
        public const string VueRegularisation = "RegularisationView";
        public const string VueAchatsClient = "AchatsClientView";
        public const string VueEchangeRecu = "EchangeRecuView";
        public const string VueAvoir = "AvoirView";
        public const string VueInstances = "InstancesView";

        /// <summary>
        /// Transaction types treated as incoming lot movements. Decrire describes these from the
        /// lot's entry nature, and Controler sums them, plus the supplier quantity correction, to
        /// compare against the quantity received on the lot.
        /// </summary>
        private static bool EstReception(StockTransactionType t) => t == StockTransactionType.AJOUT_ACHAT_FOURNISSEUR
            || t == StockTransactionType.AVOIR_FOURNISSEUR
            || t == StockTransactionType.ENTREE_ECHANGE
            || t == StockTransactionType.ENTREE_CLIENT
            || t == StockTransactionType.REGULARISATION;

        // ── Composition ──────────────────────────────────────────────────

        /// <param name="lots">Les lots du produit.</param>
        /// <param name="transactions">Les transactions de ces lots, dans n'importe quel ordre.</param>
        /// <param name="sorties">Pour chaque transaction de sortie (événement négatif), la pièce
        /// (vente, préparation, instance, sortie spéciale) qui l'a produite.</param>
        /// <param name="avoirs">Pour chaque transaction d'avoir, avoir fournisseur et approvisionnement.</param>
        /// <param name="ajustements">Les pièces d'ajustement du dépôt, pour nommer leur cause.</param>
        /// <param name="depots">Les dépôts connus, pour libeller les transferts.</param>
        public static List<MouvementTrace> Composer(
            IEnumerable<LotSource> lots,
            IEnumerable<TransactionSource> transactions,
            IEnumerable<SortieSource> sorties,
            IEnumerable<AvoirSource> avoirs,
            IEnumerable<AjustementSource> ajustements,
            IReadOnlyDictionary<int, string> depots)
        {
            // Duplicate keys are tolerated: the first lot, exit or avoir seen for a key wins and
            // later ones are dropped, so ToDictionary never throws on repeated ids.
            var parLot = lots.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
            var sortieParLigne = sorties.GroupBy(s => s.LigneSortieId).ToDictionary(g => g.Key, g => g.First());
            var avoirParLigne = avoirs.GroupBy(a => a.LigneAvoirId).ToDictionary(g => g.Key, g => g.First());
            // Copied into a mutable list because Apparier removes each adjustment document it
            // claims, so one document is never matched to two transactions.
            var ajustementsLibres = ajustements.ToList();

            var fils = new List<MouvementTrace>();
            // Ascending Id decides which transaction claims a shared adjustment document first
            // when several qualify; this order is separate from the final display order.
            foreach (var t in transactions.OrderBy(t => t.Id))
            {
                // A transaction whose lot is absent leaves lot null; Decrire then falls back to
                // empty codes and the transaction's own date.
                parLot.TryGetValue(t.LotId, out var lot);
                // Depot names fall back to "Dépôt {id}" when the id is unknown or the name is
                // blank; for example, depot 3 missing from the dictionary is shown as "Dépôt 3".
                var m = Decrire(t, lot, sortieParLigne, avoirParLigne, ajustementsLibres,
                                depot: id => depots.TryGetValue(id, out var nom) && !string.IsNullOrWhiteSpace(nom) ? nom : $"Dépôt {id}");
                fils.Add(m);
            }

            // Sorting by date then Rang puts an entry (Rang 0) ahead of any other movement stamped
            // at the same instant, so a lot's balance does not dip before its receipt. Id breaks
            // the remaining ties.
            var ordre = fils.OrderBy(m => m.Date).ThenBy(m => m.Rang).ThenBy(m => m.Id).ToList();

            // Les soldes sont des dérivés des mouvements : jamais lus depuis les lignes.
            var soldeParLot = new Dictionary<int, decimal>();
            decimal soldeProduit = 0;
            // Balances follow the sorted order. For lot 7 with +10, then −3, then −2, SoldeLot
            // reads 10, 7, 5, while SoldeProduit accumulates across every lot of the product in
            // the same pass.
            foreach (var m in ordre)
            {
                // An unseen lot starts at zero because TryGetValue leaves the default value.
                soldeParLot.TryGetValue(m.LotId, out var soldeLot);
                soldeLot += m.Qte;
                soldeParLot[m.LotId] = soldeLot;
                soldeProduit += m.Qte;
                m.SoldeLot = soldeLot;
                m.SoldeProduit = soldeProduit;
            }

            // The rows come back in chronological order with both balances filled on each of them.
            return ordre;
        }

        /// <summary>
        /// Décrit une transaction à partir de la pièce qui l'a produite, ou à défaut du lot.
        /// </summary>
        static MouvementTrace Decrire(TransactionSource t, LotSource lot,
            Dictionary<int, SortieSource> sorties, Dictionary<int, AvoirSource> avoirs,
            List<AjustementSource> ajustementsLibres, Func<int, string> depot)
        {
            // Baseline row with the transaction's own date and Rang 1. Each branch below returns a
            // new row that copies these identity fields and sets its own family, labels and date.
            var m = new MouvementTrace
            {
                Id = t.Id, LotId = t.LotId, LotCode = lot?.CodeBarre ?? "", NumeroLot = lot?.NumeroLot ?? "",
                Expiration = lot?.Expiration, DepotId = t.DepotId, Depot = depot(t.DepotId), Qte = t.Qte,
                Date = t.LastModified, Rang = 1,
            };

            // Un mouvement négatif peut être une vente, une préparation, une instance, une sortie
            // spéciale : le document fiable est la pièce, pas le lot.
            if (t.LigneSortieId is int ligneSortie && sorties.TryGetValue(ligneSortie, out var s))
                return DecrireSortie(m, t, s);

            // Priority is a resolved exit document, then a resolved avoir, then an unresolved
            // avoir or exit id, and only then the transaction type, so a document-linked
            // transaction is never classified by type. The avoir row takes the avoir's date,
            // number, supplier and note, and can be opened only when AvoirId is positive.
            if (t.LigneAvoirId is int ligneAvoir && avoirs.TryGetValue(ligneAvoir, out var a))
                return Avec(m, FamilleMouvement.Avoir, "Avoir fournisseur", a.Date, a.Numero, a.Fournisseur, null, a.Observation,
                            a.AvoirId > 0 ? new PieceCible(VueAvoir, a.AvoirId) : null);

            // Avoir fournisseur dont l'avoir n'est plus joignable.
            if (t.LigneAvoirId is not null)
                return Avec(m, FamilleMouvement.Avoir, "Avoir fournisseur", t.LastModified);

            // An exit line id whose document was not supplied still yields a row, labelled
            // generically and dated by the transaction.
            if (t.LigneSortieId is not null)
                return Avec(m, FamilleMouvement.Autre, "Sortie", t.LastModified);

            // Entries are dated by the lot's entry date when known and get Rang 0, so they sort
            // before exits at the same time. The lot supplies the document number, supplier,
            // prices and notes.
            if (EstReception(t.Type))
            {
                // A null lot gives a null NatureEntree and lands in the default arm with no view,
                // so lot is non-null wherever vue is used below.
                var (famille, nature, vue) = lot?.NatureEntree switch
                {
                    NatureEntree.Fournisseur => (FamilleMouvement.Reception, lot.TypeDocument == TypeEntree.BL ? "Réception (BL)" : "Réception (facture)", VueEntreeFournisseur),
                    NatureEntree.Inventaire => (FamilleMouvement.InventaireEntree, "Entrée d'inventaire", VueInventaire),
                    NatureEntree.Regularisation => (FamilleMouvement.Regularisation, "Régularisation", VueRegularisation),
                    NatureEntree.AchatClient => (FamilleMouvement.AchatClient, "Achat à un client", VueAchatsClient),
                    NatureEntree.EchangeRecu => (FamilleMouvement.EchangeRecu, "Échange reçu", VueEchangeRecu),
                    _ => (FamilleMouvement.Reception, "Entrée", null),
                };
                // The link uses InventaireId for inventory entries and EntreeId for every other
                // view, and is created only for a positive id. An entry with a DateCloture is
                // flagged as closed.
                return new MouvementTrace
                {
                    Id = m.Id, LotId = m.LotId, LotCode = m.LotCode, NumeroLot = m.NumeroLot, Expiration = m.Expiration,
                    DepotId = m.DepotId, Depot = m.Depot, Qte = m.Qte, Famille = famille, Nature = nature,
                    Date = lot?.DateEntree ?? t.LastModified, Rang = 0,
                    Piece = lot?.NumeroPiece, Tiers = lot?.Tiers,
                    PrixVente = lot?.PrixVente, PrixAchat = lot?.Net,
                    Etat = lot?.DateCloture is null ? null : "Entrée clôturée",
                    Detail = Joindre(lot?.Observation, lot?.ObservationEntree),
                    Ouvrir = vue is not null && (vue == VueInventaire ? lot.InventaireId : lot.EntreeId) is int piece && piece > 0 ? new PieceCible(vue, piece) : null,
                };
            }

            // Claimed here, before the switch, only for the two stock adjustment types, so other
            // types never consume an adjustment document. When none matches, the date falls back
            // to LastModified and the employee and reason stay null.
            var ajustement = t.Type is StockTransactionType.ADJUSTMENT_STOCK or StockTransactionType.FAUX_STOCK
                ? Apparier(t, ajustementsLibres)
                : null;

            // Transfers take their wording from the transaction's own depot. Inventory adjustments
            // pick the incoming or outgoing family by sign, with zero counted as incoming, and
            // manual adjustments show (+) or (−) the same way. Other types are labelled by Libelle
            // under family Autre.
            return t.Type switch
            {
                // Le lot est créé au quantitatif reçu, puis ajusté à la réception réelle : consigné à part.
                StockTransactionType.AJUSTEMENT_ACHAT_FOURNISSEUR => Avec(m, FamilleMouvement.CorrectionReception, "Correction de la quantité reçue", t.LastModified, lot?.NumeroPiece, lot?.Tiers,
                    ouvrir: lot is not null && lot.EntreeId > 0 && lot.NatureEntree == NatureEntree.Fournisseur ? new PieceCible(VueEntreeFournisseur, lot.EntreeId) : null),
                StockTransactionType.TRANSFER_IN => Avec(m, FamilleMouvement.Transfert, $"Transfert vers {m.Depot}", t.LastModified),
                StockTransactionType.TRANSFER_OUT => Avec(m, FamilleMouvement.Transfert, $"Transfert depuis {m.Depot}", t.LastModified),
                StockTransactionType.AJUSTEMENT_INVENTAIRE or StockTransactionType.AJUSTEMENT_INVENTAIRE_FAUX_STOCK =>
                    Avec(m, t.Qte >= 0 ? FamilleMouvement.InventaireEntree : FamilleMouvement.InventaireSortie,
                         t.Type == StockTransactionType.AJUSTEMENT_INVENTAIRE_FAUX_STOCK ? "Inventaire — faux stock" : "Écart d'inventaire", t.LastModified),
                StockTransactionType.ADJUSTMENT_STOCK or StockTransactionType.FAUX_STOCK =>
                    Avec(m, t.Type == StockTransactionType.FAUX_STOCK ? FamilleMouvement.FauxStock : FamilleMouvement.Ajustement,
                         t.Type == StockTransactionType.FAUX_STOCK ? "Faux stock" : t.Qte >= 0 ? "Ajustement (+)" : "Ajustement (−)",
                         ajustement?.Date ?? t.LastModified, employe: ajustement?.Employe, detail: ajustement?.Motif),
                _ => Avec(m, FamilleMouvement.Autre, Libelle(t.Type), t.LastModified),
            };
        }

        /// <summary>
        /// Family and label come from the exit document's nature. A reversed sign turns sales and
        /// preparations into client returns, while exchanges and expired or damaged stock keep
        /// their family with a "correction" label.
        /// </summary>
        static MouvementTrace DecrireSortie(MouvementTrace m, TransactionSource t, SortieSource s)
        {
            // For example, a transaction of +2 against a document line of −2 is a reversal; +2
            // against +2 or −2 against −2 is not.
            var ajustement = t.Qte > 0 && s.Qte < 0; // sortie rectifiée
            // An unsettled CHIFA instance is matched first and links to the instances view. A
            // settled one is described as a CHIFA sale but keeps that link with the state
            // "Instance réglée". Inventory markdowns ignore the reversal flag and link to the
            // inventory only for a positive InventaireId.
            var (famille, nature, etat, ouvrir) = s.Nature switch
            {
                NatureSortie.VenteChifa when s.IsInstance && !s.IsInstanceReglee => (ajustement ? FamilleMouvement.RetourClient : FamilleMouvement.Instance, ajustement ? "Retour (instance CHIFA)" : "Instance CHIFA", "Instance non réglée", new PieceCible(VueInstances, s.SortieId)),
                NatureSortie.VenteChifa => (ajustement ? FamilleMouvement.RetourClient : FamilleMouvement.VenteChifa, ajustement ? "Retour CHIFA" : "Vente CHIFA", s.IsInstance ? "Instance réglée" : null, s.IsInstance ? new PieceCible(VueInstances, s.SortieId) : null),
                NatureSortie.Preparation => (ajustement ? FamilleMouvement.RetourClient : FamilleMouvement.Preparation, ajustement ? "Retour (préparation)" : "Préparation", null, null),
                NatureSortie.VenteLibre => (ajustement ? FamilleMouvement.RetourClient : FamilleMouvement.VenteLibre, ajustement ? "Retour client" : "Vente libre", null, null),
                NatureSortie.EchangeEnvoye => (FamilleMouvement.EchangeEnvoye, ajustement ? "Échange envoyé (correction)" : "Échange envoyé", null, null),
                NatureSortie.Perimes => (FamilleMouvement.Perime, ajustement ? "Périmés (correction)" : "Sortie des périmés", null, null),
                NatureSortie.Abimes => (FamilleMouvement.Abime, ajustement ? "Abîmés (correction)" : "Sortie des abîmés", null, null),
                NatureSortie.Inventaire => (FamilleMouvement.InventaireSortie, "Démarque d'inventaire", null, s.InventaireId is int id && id > 0 ? new PieceCible(VueInventaire, id) : null),
                _ => (FamilleMouvement.Autre, "Sortie", null, null),
            };
            string? tiers = s.Client;
            // Exchanges sent name the partner instead of the client.
            if (s.Nature == NatureSortie.EchangeEnvoye) tiers = s.Partenaire;

            // Bulk exits with a nonzero unit count get that count, to at most two decimals, placed
            // ahead of the document's own note.
            var detail = s.IsVrac && s.QteUnites != 0 ? $"Vrac : {s.QteUnites:0.##} unité(s)" : null;
            detail = Joindre(detail, s.Observation);

            // The exit document's date replaces the transaction timestamp, and a blank document
            // number is shown as "N° " followed by the exit id.
            return new MouvementTrace
            {
                Id = m.Id, LotId = m.LotId, LotCode = m.LotCode, NumeroLot = m.NumeroLot, Expiration = m.Expiration,
                DepotId = m.DepotId, Depot = m.Depot, Qte = m.Qte, Famille = famille, Nature = nature,
                Date = s.Date, Rang = 1, Piece = string.IsNullOrWhiteSpace(s.Numero) ? $"N° {s.SortieId}" : s.Numero,
                Tiers = tiers, ClientId = s.ClientId, Employe = s.Employe,
                PrixVente = s.PrixVente, PrixAchat = s.PrixAchat,
                Etat = etat, Detail = detail, Ouvrir = ouvrir,
            };
        }

        /// <summary>
        /// Builds rows for movements without a richer source. Identity fields and quantity come
        /// from the baseline, Rang is always 1, and prices and state stay unset.
        /// </summary>
        static MouvementTrace Avec(MouvementTrace m, FamilleMouvement famille, string nature, DateTime date,
                                   string? piece = null, string? tiers = null, string? employe = null,
                                   string? detail = null, PieceCible? ouvrir = null) => new()
        {
            Id = m.Id, LotId = m.LotId, LotCode = m.LotCode, NumeroLot = m.NumeroLot, Expiration = m.Expiration,
            DepotId = m.DepotId, Depot = m.Depot, Qte = m.Qte, Rang = 1, Famille = famille, Nature = nature,
            Date = date, Piece = piece, Tiers = tiers, Employe = employe, Detail = detail, Ouvrir = ouvrir,
        };



        /// <summary>
        /// Associe chaque transaction d'ajustement à la pièce d'ajustement qui l'a produite : même
        /// lot, même dépôt, quantité égale, dans les deux minutes. Le plus proche gagne, chaque
        /// pièce ne sert qu'une fois.
        /// </summary>
        internal static AjustementSource? Apparier(TransactionSource t, List<AjustementSource> libres)
        {
            // Example: a transaction at 10:00:00 with matching candidates at 09:59:30 (30 s) and
            // 10:01:00 (60 s) takes the first, while one at 10:02:30 (150 s) is skipped.
            AjustementSource? meilleure = null;
            double meilleur = double.MaxValue;
            foreach (var a in libres)
            {
                // Quantity must be exactly equal, so a document recording −3 never matches a
                // transaction of −2.
                if (a.LotId != t.LotId || a.DepotId != t.DepotId || a.QteDiff != t.Qte) continue;
                var ecart = Math.Abs((a.Date - t.LastModified).TotalSeconds);
                if (ecart > 120) continue;
                // The strict comparison keeps the earlier document in the list when two are
                // equally close.
                if (ecart < meilleur) { meilleur = ecart; meilleure = a; }
            }
            // Removing the winner from the shared list stops later transactions from claiming it
            // again.
            if (meilleure is not null) libres.Remove(meilleure);
            return meilleure;
        }

        /// <summary>
        /// Fallback label by transaction type, used when neither a document nor a lot nature
        /// describes the movement. Unlisted types read "Mouvement".
        /// </summary>
        public static string Libelle(StockTransactionType t) => t switch
        {
            StockTransactionType.AJOUT_ACHAT_FOURNISSEUR => "Réception",
            StockTransactionType.AJUSTEMENT_ACHAT_FOURNISSEUR => "Correction de la quantité reçue",
            StockTransactionType.AVOIR_FOURNISSEUR => "Avoir fournisseur",
            StockTransactionType.REGULARISATION => "Régularisation",
            StockTransactionType.ENTREE_ECHANGE => "Échange reçu",
            StockTransactionType.ENTREE_CLIENT => "Achat à un client",
            StockTransactionType.VENTE_LIBRE => "Vente libre",
            StockTransactionType.VENTE_CHIFA => "Vente CHIFA",
            StockTransactionType.SORTIE_ECHANGE => "Échange envoyé",
            StockTransactionType.AJUSTEMENT_SORTIE_ECHANGE => "Correction d'échange",
            StockTransactionType.TRANSFER_OUT => "Transfert (départ)",
            StockTransactionType.TRANSFER_IN => "Transfert (arrivée)",
            StockTransactionType.AJUSTEMENT_INVENTAIRE => "Écart d'inventaire",
            StockTransactionType.AJUSTEMENT_INVENTAIRE_FAUX_STOCK => "Inventaire — faux stock",
            StockTransactionType.ADJUSTMENT_STOCK => "Ajustement",
            StockTransactionType.RETOUR_LIBRE => "Retour client",
            StockTransactionType.RETOUR_CHIFA => "Retour CHIFA",
            StockTransactionType.PRODUIT_ABIME => "Sortie des abîmés",
            StockTransactionType.PRODUIT_PERIME => "Sortie des périmés",
            StockTransactionType.FAUX_STOCK => "Faux stock",
            _ => "Mouvement",
        };

        /// <summary>
        /// Blank notes count as absent, both notes are trimmed, and a case-insensitive duplicate is
        /// kept once. For example, (" Casse ", "casse") gives "Casse", ("A", "B") gives "A · B" and
        /// (null, " ") gives null.
        /// </summary>
        static string? Joindre(string? a, string? b)
        {
            a = string.IsNullOrWhiteSpace(a) ? null : a.Trim();
            b = string.IsNullOrWhiteSpace(b) ? null : b.Trim();
            return a is null ? b : b is null || string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? a : a + " · " + b;
        }

        // ── Contrôle inline ──────────────────────────────────────────────

        /// <summary>
        /// Invariant vérifié : le stock courant d'un lot est la somme de ses mouvements, et la
        /// réception enregistrée correspond à la quantité de la ligne d'entrée.
        /// </summary>
        public static List<AnomalieTrace> Controler(IEnumerable<LotSource> lots, IEnumerable<TransactionSource> transactions)
        {
            // Transactions whose lot is not in the list are grouped here but never examined.
            var parLot = transactions.GroupBy(t => t.LotId).ToDictionary(g => g.Key, g => g.ToList());
            var anomalies = new List<AnomalieTrace>();
            foreach (var lot in lots.OrderBy(l => l.Id))
            {
                parLot.TryGetValue(lot.Id, out var ts);
                // A lot with no transactions sums to zero, so any nonzero displayed stock is
                // reported for it.
                ts ??= new List<TransactionSource>();
                var somme = ts.Sum(t => t.Qte);
                // Differences up to 0.0005 are ignored: 10.0004 against 10 passes, while 10.001 is
                // reported.
                if (Math.Abs(somme - lot.StockActuel) > 0.0005m)
                    anomalies.Add(new AnomalieTrace(lot.Id, lot.CodeBarre, $"Lot {lot.CodeBarre} : le stock affiché ({lot.StockActuel:0.###}) ne correspond pas à la somme de ses mouvements ({somme:0.###})."));

                // Le lot d'une entrée externe porte la quantité reçue : la transaction doit le dire.
                var receptionLigne = ts.Where(t => t.LigneSortieId is null && t.LigneAvoirId is null && (EstReception(t.Type) || t.Type == StockTransactionType.AJUSTEMENT_ACHAT_FOURNISSEUR)).Sum(t => t.Qte);
                // Exit- and avoir-linked transactions are left out of the received total. A lot
                // with +100 received and a −5 quantity correction totals 95, which must match
                // QteRecue. Lots without transactions skip this check, so only the stock check
                // applies to them.
                if (ts.Count > 0 && Math.Abs(receptionLigne - lot.QteRecue) > 0.0005m)
                    anomalies.Add(new AnomalieTrace(lot.Id, lot.CodeBarre, $"Lot {lot.CodeBarre} : la réception enregistrée ({receptionLigne:0.###}) diffère de la quantité de la ligne d'entrée ({lot.QteRecue:0.###})."));
            }
            // Anomalies come out ordered by lot id, with at most two per lot.
            return anomalies;
        }

        // ── Présentation ─────────────────────────────────────────────────

        public static TonTuile Ton(FamilleMouvement f) => f switch
        {
            FamilleMouvement.Reception or FamilleMouvement.AchatClient or FamilleMouvement.EchangeRecu => TonTuile.Succes,
            FamilleMouvement.InventaireEntree or FamilleMouvement.VenteLibre or FamilleMouvement.VenteChifa or FamilleMouvement.Preparation => TonTuile.Info,
            FamilleMouvement.Regularisation or FamilleMouvement.CorrectionReception or FamilleMouvement.Instance or FamilleMouvement.RetourClient or FamilleMouvement.Ajustement => TonTuile.Alerte,
            FamilleMouvement.Avoir or FamilleMouvement.Perime or FamilleMouvement.Abime or FamilleMouvement.InventaireSortie or FamilleMouvement.FauxStock => TonTuile.Danger,
            _ => TonTuile.Neutre,
        };

        /// <summary>
        /// Formats in fr-FR with at most two decimals and a typographic minus, so −2.5 gives
        /// "−2,5". A tiny positive such as 0.004 rounds to "+0", while exactly zero gives "0".
        /// </summary>
        public static string QteSignee(decimal qte) => qte > 0 ? "+" + qte.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))
            : qte < 0 ? "−" + (-qte).ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))
            : "0";

        /// <summary>
        /// Both range tests depend on the declared numeric order of FamilleMouvement: any member
        /// whose value lies between the bounds counts, so reordering or inserting members changes
        /// the result.
        /// </summary>
        public static bool EstEntreeExterne(FamilleMouvement f) => (int)f >= (int)FamilleMouvement.Reception && (int)f <= (int)FamilleMouvement.CorrectionReception;
        public static bool EstVente(FamilleMouvement f) => f >= FamilleMouvement.VenteLibre && f <= FamilleMouvement.Preparation;
        /// <summary>
        /// Losses are only these four write-off families; exchanges sent, avoirs and transfers are
        /// not counted.
        /// </summary>
        public static bool EstPerte(FamilleMouvement f) => f is FamilleMouvement.Perime or FamilleMouvement.Abime or FamilleMouvement.InventaireSortie or FamilleMouvement.FauxStock;

        /// <summary>Titre d'une famille dans le bilan.</summary>
        public static string LibelleFamille(FamilleMouvement f) => f switch
        {
            FamilleMouvement.Reception => "Réceptions fournisseur",
            FamilleMouvement.AchatClient => "Achats à des clients",
            FamilleMouvement.EchangeRecu => "Échanges reçus",
            FamilleMouvement.Regularisation => "Régularisations",
            FamilleMouvement.InventaireEntree => "Inventaire (+)",
            FamilleMouvement.CorrectionReception => "Corrections de réception",
            FamilleMouvement.VenteLibre => "Ventes libres",
            FamilleMouvement.VenteChifa => "Ventes CHIFA",
            FamilleMouvement.Instance => "Instances CHIFA",
            FamilleMouvement.Preparation => "Préparations",
            FamilleMouvement.RetourClient => "Retours clients",
            FamilleMouvement.Avoir => "Avoirs fournisseur",
            FamilleMouvement.EchangeEnvoye => "Échanges envoyés",
            FamilleMouvement.Perime => "Périmés",
            FamilleMouvement.Abime => "Abîmés",
            FamilleMouvement.InventaireSortie => "Inventaire (−)",
            FamilleMouvement.Transfert => "Transferts entre dépôts",
            FamilleMouvement.Ajustement => "Ajustements",
            FamilleMouvement.FauxStock => "Faux stock",
            _ => "Autres",
        };
    }
}
