/*
 * Builds the display model of one stock-entry document from a header, totals and balances that are
 * already computed, plus its lines and linked documents. The totals are set once through init, and
 * every other property derives a French label, status pill, figure or legend entry from them each
 * time it is read. Nothing is cached, so a read always reflects the current Lignes and Aujourdhui.
 * Nature drives most choices: it picks the wording, decides which figures and pills appear, and
 * gates the invoice comparison and the due-date checks to invoices and delivery notes. The static
 * helpers format amounts, quantities, bonuses and margins, and the instance members use the same
 * helpers for their own text.
 */
using System.Globalization;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Fiche;

/// <summary>
/// Une entrée en stock, vue « document » : l'en-tête de la pièce (une facture fournisseur, un bon de
/// livraison, une remise financière…) plus toutes les lignes qui s'y sont inscrites, avec les textes,
/// pastilles et chiffres calculés pour l'affichage.
/// </summary>
public sealed class FicheEntree : IPKable, IPKable<int>
{
    /// <summary>
    /// Reads CultureInfo.CurrentCulture on every access, so each date, amount and quantity string
    /// follows the thread's culture at the moment it is built, not at construction.
    /// </summary>
    private static CultureInfo Fr => CultureInfo.CurrentCulture;

    public int Id { get; init; }
    public NatureFiche Nature { get; init; }
    public string Numero { get; init; }
    public string TiersLibelle { get; init; }
    public string Tiers { get; init; }
    public int? ClientId { get; init; }
    public DateTime DateEntree { get; init; }
    public DateTime? DateSaisie { get; init; }
    public DateTime CreatedAt { get; init; }
    public string CreePar { get; init; }
    public DateTime? LastModifiedAt { get; init; }
    public string ModifiePar { get; init; }
    public DateTime? DateCloture { get; init; }
    public DateTime? Echeance { get; init; }
    public string Observation { get; init; }
    public string Motif { get; init; }
    public string Reclamation { get; init; }
    public bool ReclamationReglee { get; init; }
    public bool RemiseGlobale { get; init; }
    public bool RistourneDeduite { get; init; }
    /// <summary>
    /// Partner balances are nullable: null means the figure is not shown, because Chiffres adds
    /// each one only when it has a value and the nature matches.
    /// </summary>
    public decimal? DetteFournisseur { get; init; }
    public decimal? CreditClient { get; init; }
    public decimal? EchangesRecus { get; init; }
    public decimal? EchangesEnvoyes { get; init; }
    /// <summary>
    /// Used only by SansLignesTexte for a financial discount: the count and sum of this supplier's
    /// discounts in the year, this one included.
    /// </summary>
    public int RemisesAnnee { get; init; }
    public decimal TotalRemisesAnnee { get; init; }
    /// <summary>
    /// Totals are supplied as they are; no member here recomputes them from Lignes. A
    /// TotalNetFacture of zero turns off the invoice comparison in EcartFacture.
    /// </summary>
    public decimal TotalHt { get; init; }
    public decimal TotalTva { get; init; }
    public decimal TotalTtc { get; init; }
    public decimal TotalRemise { get; init; }
    public decimal TotalRemiseGlobal { get; init; }
    public decimal TotalNet { get; init; }
    public decimal TotalNetFacture { get; init; }
    public decimal TotalVente { get; init; }

    /// <summary>
    /// Initialised empty so the Count and Any based properties work on a document built without
    /// lines.
    /// </summary>
    public List<LigneFiche> Lignes { get; init; } = [];
    public List<DocumentLie> DocumentsLies { get; init; } = [];
    /// <summary>
    /// Reference day for every due-date check; only its date part is used, so a fixed day can be
    /// set for a reproducible result.
    /// </summary>
    public DateTime Aujourdhui { get; init; } = DateTime.Today;
    /// <summary>
    /// Settable after construction, unlike the other members; AActionsLigne is false both for null
    /// and for an empty sequence.
    /// </summary>
    public IEnumerable<System.Windows.Input.ICommand> ActionsLigne { get; set; }
    public bool AActionsLigne => ActionsLigne is not null && ActionsLigne.Any();

    // ── Identité ──────────────────────────────────────────────────────────
    public string NatureLibelle => Nature switch
    {
        NatureFiche.Facture => "Facture fournisseur",
        NatureFiche.BonLivraison => "Bon de livraison",
        NatureFiche.RemiseFinanciere => "Remise financière",
        NatureFiche.Avoir => "Avoir fournisseur",
        NatureFiche.EchangeRecu => "Échange reçu d'un confrère",
        NatureFiche.AchatClient => "Achat à un client",
        NatureFiche.Regularisation => "Régularisation de stock",
        NatureFiche.Inventaire => "Entrée d'inventaire",
        _ => "Entrée",
    };

    /// <summary>Titre : « Facture n° F-123 », ou la nature et la date si le document n'a pas de numéro.</summary>
    public string Titre => string.IsNullOrWhiteSpace(Numero)
        ? $"{NatureLibelle} du {DateEntree.ToString("dd/MM/yyyy", Fr)}"
        : $"{NatureLibelle} n° {Numero.Trim()}";

    /// <summary>
    /// Regularisation and inventory only add stock and involve no payment, so Chiffres can skip the
    /// TTC and discount block and fold the VAT split into the net line.
    /// </summary>
    private bool StockSeul => Nature is NatureFiche.Regularisation or NatureFiche.Inventaire;

    public string DateTexte => DateEntree.ToString("dd/MM/yyyy", Fr);

    /// <summary>Qui a saisi, quand — et la dernière modification quand elle est postérieure à la saisie.</summary>
    public string Audit
    {
        get
        {
            // Creation is always shown; the modification part is added only after the check below.
            var texte = $"Saisie le {CreatedAt.ToString("dd/MM/yyyy à HH:mm", Fr)} par {CreePar}";
            // A save within five seconds of creation counts as the creation itself; for example,
            // created 10:00:00 and modified 10:00:04 shows only the first part, while 10:00:06
            // adds the modification.
            if (LastModifiedAt is { } modifie && modifie > CreatedAt.AddSeconds(5))
                texte += $" · dernière modification le {modifie.ToString("dd/MM/yyyy à HH:mm", Fr)} par {ModifiePar}";
            return texte;
        }
    }

    public bool AClient => ClientId is not null;
    public bool ATiers => !string.IsNullOrWhiteSpace(Tiers);
    public bool ALignes => Lignes.Count > 0;
    public bool SansLignes => Lignes.Count == 0;

    public bool EstAvoir => Nature == NatureFiche.Avoir;
    public bool ADocumentsLies => DocumentsLies.Count > 0;

    /// <summary>Texte affiché quand le document n'a pas de lignes ; pour une remise financière, il rappelle
    /// la dette réduite et les remises obtenues dans l'année.</summary>
    public string SansLignesTexte
    {
        get
        {
            // Only a financial discount gets an explanatory text; every other nature gets the
            // generic message.
            if (Nature != NatureFiche.RemiseFinanciere)
                return "Aucune ligne enregistrée sur ce document.";
            // The ?? falls back only when Tiers is null, so a blank but non-null Tiers is printed
            // as it is.
            var texte = $"Pas de lignes produit : une remise financière n'ajoute aucun stock. Elle réduit la dette envers {Tiers ?? "le fournisseur"} de {Montant(TotalNet)}.";
            // The plural suffixes follow the count: 1 gives "1 remise financière obtenue", 3 gives
            // "3 remises financières obtenues". The year comes from DateEntree, not from today.
            if (RemisesAnnee > 0)
                texte += $"\nEn {DateEntree:yyyy}, {RemisesAnnee} remise{(RemisesAnnee > 1 ? "s" : "")} financière{(RemisesAnnee > 1 ? "s" : "")} obtenue{(RemisesAnnee > 1 ? "s" : "")} de ce fournisseur, pour {Montant(TotalRemisesAnnee)} au total (celle-ci comprise).";
            return texte;
        }
    }

    /// <summary>Boîtes du document : la quantité d'avoir de la ligne quand elle existe, sinon sa quantité.</summary>
    public decimal NbBoites => Lignes.Sum(l => l.QteAvoir ?? l.Qte);

    /// <summary>« N lignes · P produits · B boîtes », puis les anomalies rares (réclamation, périmé, proche
    /// de la péremption) : la ligne neutre quand tout va bien, les signaux seulement quand il y en a.</summary>
    public string LignesTitre
    {
        get
        {
            // An empty document gets the bare heading, which also keeps the counts below from
            // reading "0 ligne".
            if (Lignes.Count == 0) return "Lignes";
            // Products are counted by ProduitId, so two lots of the same product give 2 lines but
            // 1 product.
            var produits = Lignes.Select(l => l.ProduitId).Distinct().Count();
            // For a credit note the boxes are worded as returned; the plural is chosen on NbBoites
            // > 1, so 0.5 box stays singular.
            var t = $"{Lignes.Count} ligne{(Lignes.Count > 1 ? "s" : "")} · {produits} produit{(produits > 1 ? "s" : "")} · " +
                    (EstAvoir ? $"{Qte(NbBoites)} boîte{(NbBoites > 1 ? "s" : "")} rendue{(NbBoites > 1 ? "s" : "")}" : $"{Qte(NbBoites)} boîte{(NbBoites > 1 ? "s" : "")}");
            var reclamees = Lignes.Count(l => l.EnReclamation);
            var perimees = Lignes.Count(l => l.PerimeEnStock);
            var proches = Lignes.Count(l => l.ProcheEnStock);
            if (reclamees > 0) t += $" · {reclamees} en réclamation";
            if (perimees > 0) t += $" · {perimees} périmé{(perimees > 1 ? "s" : "")} en stock";
            if (proches > 0) t += $" · {proches} expire{(proches > 1 ? "nt" : "")} sous 6 mois";
            // "aucune anomalie" depends only on every line's Signal being blank, not on the three
            // counts above.
            if (Lignes.All(l => string.IsNullOrWhiteSpace(l.Signal))) t += " · aucune anomalie";
            return t;
        }
    }

    public bool AObservation => !string.IsNullOrWhiteSpace(Observation);
    public bool AMotif => !string.IsNullOrWhiteSpace(Motif);

    /// <summary>
    /// Stays true after the claim is marked settled, so the claim text can still be shown;
    /// ReclamationEnCours is the open-claim test.
    /// </summary>
    public bool AReclamation =>
        !string.IsNullOrWhiteSpace(Reclamation) || Lignes.Any(l => l.EnReclamation);

    /// <summary>Réclamation ouverte — saisie non marquée réglée, ou au moins une ligne en réclamation.</summary>
    public bool ReclamationEnCours =>
        (!string.IsNullOrWhiteSpace(Reclamation) && !ReclamationReglee) || Lignes.Any(l => l.EnReclamation);

    /// <summary>
    /// Combines the document's claim note with the names of the lines under claim.
    /// </summary>
    public string ReclamationTexte
    {
        get
        {
            // A line's claimed quantity is appended only when it is set and positive: product X
            // with QteReclamation 2 gives "X (2 bte)", and with 0 or null just "X".
            var enCours = Lignes.Where(l => l.EnReclamation).Select(l =>
                l.QteReclamation is { } qr && qr > 0 ? $"{l.Produit} ({Qte(qr)} bte)" : l.Produit).ToList();
            // With no note, the header reads as open even when ReclamationReglee is set, because
            // this text is reached through line claims.
            var texte = string.IsNullOrWhiteSpace(Reclamation)
                ? "Réclamation en cours"
                : (ReclamationReglee ? "Réclamation réglée : " : "Réclamation en cours : ") + Reclamation.Trim();
            if (enCours.Count > 0) texte += $" — ligne{(enCours.Count > 1 ? "s" : "")} concernée{(enCours.Count > 1 ? "s" : "")} : {string.Join(", ", enCours)}";
            return texte;
        }
    }

    /// <summary>Net imprimé sur la facture du fournisseur, comparé au net des lignes saisies. Seules les
    /// factures et les bons de livraison en ont un.</summary>
    public decimal? EcartFacture
    {
        get
        {
            // Null, not zero, when there is nothing to compare, so callers can tell "no printed
            // net" apart from "printed net matches".
            if (TotalNetFacture == 0 || Nature is not (NatureFiche.Facture or NatureFiche.BonLivraison))
                return null;
            // Positive means the invoice exceeds the entered lines: 1000.50 printed against 990.25
            // entered gives 10.25; rounding to cents keeps sub-cent noise from counting as a gap.
            return Math.Round(TotalNetFacture - TotalNet, 2);
        }
    }

    /// <summary>Marge prévue si tout est vendu au prix du lot : (valeur de vente − net) / net.</summary>
    public decimal? MargePrevuePct =>
        TotalNet > 0 && TotalVente > 0 && Nature != NatureFiche.Avoir
            ? Math.Round((TotalVente - TotalNet) / TotalNet * 100, 1)
            : null;

    /// <summary>
    /// The "or" pattern binds inside "is", so this reads Facture or BonLivraison; a due date equal
    /// to today is not yet overdue.
    /// </summary>
    public bool EcheanceDepassee =>
        Echeance is { } e && Nature is NatureFiche.Facture or NatureFiche.BonLivraison && e.Date < Aujourdhui.Date;

    // ── Pastilles d'état ──────────────────────────────────────────────────
    /// <summary>État du document en pastilles : écart avec la facture, échéance, périmés en stock,
    /// réclamation, clôture, puis remise globale et ristourne déduite. Couleur = sévérité seulement.</summary>
    public List<PastilleFiche> Pastilles
    {
        get
        {
            // Pills appear in the order they are added here, from invoice gap through closure to
            // the discount markers.
            var p = new List<PastilleFiche>();

            // A zero gap adds no pill, whereas Chiffres still shows a "conforme" line for it.
            if (EcartFacture is { } ecart && ecart != 0)
            {
                p.Add(new PastilleFiche
                {
                    Texte = ecart > 0 ? "⚠ Facture supérieure aux lignes" : "⚠ Facture inférieure aux lignes",
                    Ton = TonFiche.Danger,
                    Explication = ecart > 0
                        ? "Le net imprimé sur la facture DÉPASSE le net des lignes saisies : une ligne, une quantité ou un prix manque probablement."
                        : "Le net imprimé sur la facture est INFÉRIEUR au net des lignes saisies : une remise ou une UG n'a peut-être pas été saisie.",
                });
            }

            if (Echeance is { } e && Nature is NatureFiche.Facture or NatureFiche.BonLivraison)
            {
                // Whole days between date parts. Due on the 12th with today the 10th gives 2, an
                // Attention "À payer dans 2 j". 0 gives "aujourd'hui", 8 or more an Info pill, and
                // a negative value a Danger pill with the days overdue and TotalNet as the amount
                // due.
                var jours = (e.Date - Aujourdhui.Date).Days;
                p.Add(jours >= 0
                    ? jours <= 7
                        ? new PastilleFiche
                        {
                            Texte = jours == 0 ? "À payer aujourd'hui" : $"À payer dans {jours} j ({e.ToString("dd/MM", Fr)})",
                            Ton = TonFiche.Attention,
                            Explication = "Date de paiement convenue avec le fournisseur.",
                        }
                        : new PastilleFiche { Texte = $"Échéance {e.ToString("dd/MM/yyyy", Fr)} · dans {jours} j", Ton = TonFiche.Info, Explication = "Date de paiement convenue avec le fournisseur." }
                    : new PastilleFiche
                    {
                        Texte = $"Échéance dépassée de {-jours} j · {Montant(TotalNet)} dus",
                        Ton = TonFiche.Danger,
                        Explication = $"À payer au plus tard le {e.ToString("dd/MM/yyyy", Fr)} (date convenue avec le fournisseur).",
                    });
            }

            // Only lines flagged as expired and still in stock count toward the removal pill.
            var perimees = Lignes.Where(l => l.PerimeEnStock).ToList();
            if (perimees.Count > 0)
            {
                // Remaining boxes are summed across those lines; a total of 1 or less, 0.5 for
                // example, uses the singular wording.
                var restant = perimees.Sum(l => l.Restant);
                p.Add(new PastilleFiche
                {
                    Texte = restant > 1 ? $"✕ {Qte(restant)} boîtes périmées à retirer" : $"✕ {Qte(restant)} boîte périmée à retirer",
                    Ton = TonFiche.Danger,
                    Explication = "Lots de ce document périmés et encore en stock : à retirer du rayon (sortie de périmés).",
                });
            }

            // Uses the open-claim test, so a settled note with no claimed line adds no pill.
            if (ReclamationEnCours)
                p.Add(new PastilleFiche
                {
                    Texte = "⚠ Réclamation en cours",
                    Ton = TonFiche.Attention,
                    Explication = "Un écart (manquant, casse, prix) est signalé au fournisseur et pas encore réglé.",
                });

            // Closure is informational only, so it gets the neutral tone.
            if (DateCloture is { } cloturee)
                p.Add(new PastilleFiche
                {
                    Texte = $"🔒 Clôturée le {cloturee.ToString("dd/MM/yyyy", Fr)}",
                    Ton = TonFiche.Neutre,
                    Explication = "Clôturée par l'administrateur : le document et ses lignes ne se modifient plus (les lots se vendent normalement).",
                });

            // Barèmes posés sur ce document.
            if (RemiseGlobale)
                p.Add(new PastilleFiche { Texte = "Remise globale", Ton = TonFiche.Info, Explication = "Remise accordée sur tout le document, répartie sur les lignes." });
            // The two discount markers are independent, so both can appear.
            if (RistourneDeduite)
                p.Add(new PastilleFiche { Texte = "Ristourne déduite", Ton = TonFiche.Info, Explication = "La ristourne du fournisseur est déduite du net de chaque ligne." });

            return p;
        }
    }

    // ── Chiffres (ligne = libellé + montant) ──────────────────────────────
    public string LibelleNet => Nature switch
    {
        NatureFiche.Facture or NatureFiche.BonLivraison => "Net à payer",
        NatureFiche.Avoir => "Net crédité (dette réduite)",
        NatureFiche.RemiseFinanciere => "Remise obtenue (dette réduite)",
        NatureFiche.EchangeRecu => "Valeur reçue (à rendre au confrère)",
        NatureFiche.AchatClient => "Montant remboursé au client",
        NatureFiche.Regularisation => "Valeur ajoutée au stock",
        NatureFiche.Inventaire => "Valeur du stock compté",
        _ => "Valeur d'entrée",
    };

    /// <summary>
    /// Private companion of LibelleNet, used as the net line's explanation; natures not listed get
    /// an empty string.
    /// </summary>
    private string ExplicationNet => Nature switch
    {
        NatureFiche.Facture or NatureFiche.BonLivraison => "Ce que ce document ajoute à la dette envers le fournisseur.",
        NatureFiche.Avoir => "Montant que le fournisseur déduit de votre dette.",
        NatureFiche.RemiseFinanciere => "Montant que le fournisseur déduit de votre dette, sans retour de marchandise.",
        NatureFiche.EchangeRecu => "Valeur des produits reçus du confrère : à lui rendre (en produits ou en argent).",
        NatureFiche.AchatClient => "Montant rendu au client pour les boîtes rapportées.",
        NatureFiche.Regularisation => "Valeur, au coût, du stock ajouté par cette régularisation. Rien n'est à payer.",
        NatureFiche.Inventaire => "Valeur, au coût d'achat TVA comprise (comme le journal des achats), des boîtes constatées au comptage de l'inventaire. Rien n'est à payer.",
        _ => "",
    };

    /// <summary>
    /// Builds the summary figures in display order: gross and discounts, net, printed net, sale
    /// value and margin, partner balance, then current stock.
    /// </summary>
    public List<ChiffreFiche> Chiffres
    {
        get
        {
            // Entries are added in the order they are displayed.
            var chiffres = new List<ChiffreFiche>();

            // ── Total TTC + remises ──
            if (Nature == NatureFiche.RemiseFinanciere)
            {
                // A financial discount carries no products, so only its TTC and the global
                // discount are shown, and line discounts are ignored.
                chiffres.Add(new ChiffreFiche { Libelle = "Total TTC", Valeur = Montant(TotalTtc), EstTotal = true });
                // The discount line appears only when non-zero.
                if (TotalRemiseGlobal != 0)
                    chiffres.Add(new ChiffreFiche { Libelle = "Remise", Valeur = "− " + Montant(TotalRemiseGlobal), EstTotal = true, EstRemise = true, Ton = TonFiche.Succes });
            }
            else if (!StockSeul || TotalTtc != TotalNet)
            {
                // This branch is reached for every nature except stock-only documents whose TTC
                // equals their net; those go straight to the net line. With no VAT, the TTC is
                // relabelled as a total without VAT.
                if (TotalTva != 0)
                    chiffres.Add(new ChiffreFiche { Libelle = "Total TTC", Valeur = Montant(TotalTtc), EstTotal = true, Precision = "HT " + Montant(TotalHt) + " + TVA " + Montant(TotalTva) });
                else
                    chiffres.Add(new ChiffreFiche { Libelle = "Total (sans TVA)", Valeur = Montant(TotalTtc), EstTotal = true, Explication = "Aucune TVA sur ce document : HT = TTC." });
                // Line discounts and the global discount are shown as one amount, for example
                // 12.00 + 30.00 gives "− 42,00 DA" in French formatting.
                var remises = TotalRemise + TotalRemiseGlobal;
                if (remises != 0)
                    chiffres.Add(new ChiffreFiche { Libelle = "Remises", Valeur = "− " + Montant(remises), EstTotal = true, EstRemise = true, Ton = TonFiche.Succes, Explication = "Remises de lignes et remise globale du document." });
            }

            // ── Net — coloré seulement pour alerter ──
            chiffres.Add(new ChiffreFiche
            {
                Libelle = LibelleNet,
                Valeur = Montant(TotalNet),
                EstTotal = true,
                Principal = true,
                DebutGroupe = chiffres.Count > 0,
                Ton = (EcheanceDepassee || EcartFacture is { } ecartNet && ecartNet != 0) ? TonFiche.Danger : TonFiche.Neutre,
                Explication = ExplicationNet,
                Precision = EcheanceDepassee ? "échéance dépassée"
                    : StockSeul && TotalTva != 0 ? "TVA comprise · HT " + Montant(TotalHt) + " + TVA " + Montant(TotalTva)
                    : null,
            });

            // Any non-null gap adds the printed net, including a zero gap, which is shown as
            // conforming in the success tone.
            if (EcartFacture is { } ecart)
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Net imprimé sur la facture",
                    Valeur = Montant(TotalNetFacture),
                    EstTotal = true,
                    Precision = ecart == 0 ? "✓ conforme aux lignes"
                        : ecart > 0 ? "⚠ facture > lignes de " + Montant(ecart)
                        : "⚠ facture < lignes de " + Montant(-ecart),
                    Ton = ecart == 0 ? TonFiche.Succes : TonFiche.Danger,
                    Explication = "Le net imprimé sur la facture, comparé au net des lignes saisies.",
                });

            // ── Valeur de vente ──
            if (TotalVente > 0 && Nature is not (NatureFiche.RemiseFinanciere or NatureFiche.Avoir))
            {
                // The sale value is skipped for credit notes and financial discounts, because
                // neither adds sellable stock.
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Valeur de vente",
                    Valeur = Montant(TotalVente),
                    EstTotal = true,
                    Explication = "Ce que rapportera la vente de toutes les boîtes reçues, aux prix de vente des lots.",
                });
                // A sale value of 1200 on a net of 1000 gives 20.0 % with 200 as precision and a
                // neutral tone. Below 10 % the tone is Attention, and below 0 it is Danger.
                if (MargePrevuePct is { } marge)
                    chiffres.Add(new ChiffreFiche
                    {
                        Libelle = "Marge prévue",
                        Valeur = marge.ToString("0.0", Fr) + " %",
                        EstMarge = true,
                        Precision = Montant(TotalVente - TotalNet),
                        Ton = marge < 0 ? TonFiche.Danger : marge < 10 ? TonFiche.Attention : TonFiche.Neutre,
                        Explication = "(Valeur de vente − net) / net : marge sur le coût si tout est vendu au prix du lot.",
                    });
            }

            // ── Situation chez le partenaire — une seule valeur, selon la nature ──
            if (DetteFournisseur is { } dette && Nature is NatureFiche.Facture or NatureFiche.BonLivraison or NatureFiche.RemiseFinanciere or NatureFiche.Avoir)
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Dette actuelle chez ce fournisseur",
                    Valeur = Montant(dette),
                    EstTotal = true,
                    Precision = "cette pièce déjà comptée",
                    Explication = "Solde actuel du fournisseur : ce que vous lui devez, tous documents et paiements confondus.",
                });
            // Shown as an absolute value, with the sign carried by the wording: -500 gives "500,00
            // DA" with "l'officine doit au client".
            if (CreditClient is { } credit && Nature == NatureFiche.AchatClient)
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Crédit actuel du client",
                    Valeur = Montant(Math.Abs(credit)),
                    EstTotal = true,
                    Precision = credit > 0 ? "le client doit à l'officine" : credit < 0 ? "l'officine doit au client" : "compte soldé",
                    Explication = "Ce que le client doit à l'officine aujourd'hui (négatif : l'officine lui doit).",
                });
            // Both cumulative totals are needed. Received 300 and sent 450 gives 150 with "il vous
            // doit", and equal totals give "à l'équilibre".
            if (EchangesRecus is { } recus && EchangesEnvoyes is { } envoyes && Nature == NatureFiche.EchangeRecu)
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Solde des échanges avec ce confrère",
                    Valeur = Montant(Math.Abs(recus - envoyes)),
                    EstTotal = true,
                    Precision = (recus > envoyes ? "vous lui devez" : recus < envoyes ? "il vous doit" : "à l'équilibre")
                        + $" · reçu {Montant(recus)}, envoyé {Montant(envoyes)}",
                    Explication = "Cumul, avec ce confrère, de tout ce que vous avez reçu moins tout ce que vous lui avez envoyé.",
                });

            // Stock actuel des produits du document.
            if (Nature is NatureFiche.Regularisation or NatureFiche.Inventaire && Lignes.Count > 0)
            {
                // Grouping by product and taking the first line's stock counts a product with
                // several lines once; the value is the product's current stock, not this
                // document's quantity.
                var stock = Lignes.GroupBy(l => l.ProduitId).Sum(g => g.First().StockProduit);
                chiffres.Add(new ChiffreFiche
                {
                    Libelle = "Stock actuel de ces produits",
                    Valeur = $"{Qte(stock)} boîte{(stock > 1 ? "s" : "")}",
                    Precision = "aujourd'hui, tous lots et dépôts",
                    Explication = "Le stock d'aujourd'hui des produits de ce document : ce qu'il y a en rayon après lui et tout ce qui a suivi.",
                });
            }

            // An empty list is not possible, because the net line is always added.
            return chiffres;
        }
    }

    public List<LegendeFiche> Legende
    {
        get
        {
            // Legend entries are added only for states present on at least one line, in a fixed
            // order.
            var l = new List<LegendeFiche>();
            if (Lignes.Any(x => x.PerimeEnStock)) l.Add(new LegendeFiche { Texte = "✕ Périmé en stock", Cle = "Row.Perime" });
            if (Lignes.Any(x => x.MargeNegative)) l.Add(new LegendeFiche { Texte = "▼ Vendu à perte", Cle = "Row.Danger" });
            if (Lignes.Any(x => x.EnReclamation)) l.Add(new LegendeFiche { Texte = "⚠ Réclamation", Cle = "Row.Warning" });
            if (Lignes.Any(x => x.ProcheEnStock)) l.Add(new LegendeFiche { Texte = "◷ Expire sous 6 mois", Cle = "Row.ProchePeremption" });
            return l;
        }
    }

    // ── Mise en forme ─────────────────────────────────────────────────────
    public static string Montant(decimal v) => v.ToString("N2", Fr) + " DA";

    /// <summary>
    /// Whole values print without decimals. Fractional ones print up to two decimals, so 2.5 gives
    /// one decimal digit and 2.456 is rounded to two.
    /// </summary>
    public static string Qte(decimal v) => v == decimal.Truncate(v)
        ? v.ToString("0", Fr)
        : v.ToString("0.##", Fr);

    /// <summary>Bonus constaté sur un bon, lisible : « Remise … » ou « UG … ».
    /// Chaîne vide quand il n'y en a pas.</summary>
    public static string TexteBonus(TypeBonus type, decimal valeur)
    {
        // Zero returns the empty string before any formatting, so callers can test for "no bonus"
        // with a string check.
        if (valeur == 0)
            return "";
        // The value text comes from BonusUnite.Afficher; this method only adds the prefix.
        var total = BonusUnite.Afficher(type, valeur);
        // Only the percentage discount type is worded "Remise"; every other type is worded as free
        // units ("UG").
        return type == TypeBonus.Remise_Pourcent ? "Remise " + total : "UG " + total;
    }

    /// <summary>Marge sur le coût (net) pour un prix de vente donné.</summary>
    public static decimal? MargeSurCout(decimal prixVente, decimal net) =>
        net > 0 && prixVente > 0 ? Math.Round((prixVente - net) / net * 100, 1) : null;
}
