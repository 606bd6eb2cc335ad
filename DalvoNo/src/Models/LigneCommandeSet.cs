using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models
{
    public class LigneCommandeSet : BindableBase, IPKable<Guid>
    {
        #region Colonnes

        private Guid id;
        public Guid Id
        {
            get => id;
            set
            {
                SetProperty(ref id, value, nameof(Id));
            }
        }

        private Guid commandeId;
        public Guid CommandeId
        {
            get => commandeId;
            set
            {
                SetProperty(ref commandeId, value, nameof(CommandeId));
            }
        }

        private Guid produitId;
        public Guid ProduitId
        {
            get => produitId;
            set
            {
                SetProperty(ref produitId, value, nameof(ProduitId));
            }
        }

        private decimal qteSuggere;
        public decimal QteSuggere
        {
            get => qteSuggere;
            set
            {
                SetProperty(ref qteSuggere, value, nameof(QteSuggere));
            }
        }

        private decimal qteCommandee;
        public decimal QteCommandee
        {
            get => qteCommandee;
            set
            {
                // SetProperty returns false when the value is unchanged, so nothing below runs.
                // This stops the offer recount, net recalculation and notifications from looping
                // when a bound control writes back the same quantity.
                if (!SetProperty(ref qteCommandee, value, nameof(QteCommandee)))
                    return;
                // Bonus repris de l'ancien bon : le nombre de gratuités suit la
                // quantité de l'achat — seulement pour une offre par quantité.
                if (typeBonus == TypeBonus.UG_Qte && UgOffrePayees > 0 && BonusRepris)
                {
                    // EnRecalcul is raised while ValeurBonus is set from code, so outside
                    // listeners can tell a recount from a user entry. The finally block lowers it
                    // even if a handler throws.
                    EnRecalcul = true;
                    try
                    {
                        // Example: offer 10+2 with 25 ordered gives floor(25 × 2 / 10) = 5 free
                        // boxes. Setting ValeurBonus then runs RecalculerNet and RaiseConditions
                        // itself.
                        ValeurBonus = GratuitesOffre(qteCommandee, UgOffreGratuites, UgOffrePayees);
                    }
                    finally
                    {
                        EnRecalcul = false;
                    }
                }
                // The net price depends on the quantity only for free-goods bonuses. With
                // Ristourne, NetParBoite ignores qtePayee, so PrixAchat does not need recomputing.
                if (typeBonus == TypeBonus.UG_Qte || typeBonus == TypeBonus.UG_Pourcent)
                    RecalculerNet();
                RaiseConditions();
            }
        }

        private decimal qteRecue;
        public decimal QteRecue
        {
            get => qteRecue;
            set
            {
                SetProperty(ref qteRecue, value, nameof(QteRecue));
            }
        }

        private decimal prixAchat;
        public decimal PrixAchat
        {
            get => prixAchat;
            set
            {
                if (SetProperty(ref prixAchat, value, nameof(PrixAchat)))
                    RaisePropertyChanged(nameof(MontantLigne));
            }
        }

        private DisponibiliteFournisseur disponibilite;
        public DisponibiliteFournisseur Disponibilite
        {
            get => disponibilite;
            set
            {
                if (SetProperty(ref disponibilite, value, nameof(Disponibilite)))
                {
                    RaisePropertyChanged(nameof(SignalLigne));
                    RaisePropertyChanged(nameof(SignauxLigne));
                    RaisePropertyChanged(nameof(MontantAffiche));
                    RaisePropertyChanged(nameof(NomDispoDispo));
                    RaisePropertyChanged(nameof(NomDispoRupture));
                    RaisePropertyChanged(nameof(NomDispoQuota));
                }
            }
        }

        private TypeBonus typeBonus;
        public TypeBonus TypeBonus
        {
            get => typeBonus;
            set
            {
                // ValeurBonusSaisie is raised first because the same stored value converts
                // differently to the entry unit when the type changes (percent or boxes).
                if (!SetProperty(ref typeBonus, value, nameof(TypeBonus)))
                    return;
                RaisePropertyChanged(nameof(ValeurBonusSaisie));
                RecalculerNet();
                RaiseConditions();
            }
        }

        private decimal valeurBonus;
        public decimal ValeurBonus
        {
            get => valeurBonus;
            set
            {
                if (!SetProperty(ref valeurBonus, value, nameof(ValeurBonus)))
                    return;
                RaisePropertyChanged(nameof(HasBonus));
                RaisePropertyChanged(nameof(ValeurBonusSaisie));
                RecalculerNet();
                RaiseConditions();
            }
        }

        private decimal remiseSupplementaire;
        /// <summary>Remise hors facture en fraction : 0,03 = 3 %. S'ajoute au net de la ligne (valeur de saisie).</summary>
        public decimal RemiseSupplementaire
        {
            get => remiseSupplementaire;
            set
            {
                // The discount is kept as a fraction in [0, 0.99]. At 1 or more the factor (1 −
                // remise) would make the net zero or negative. Example: 150 entered becomes 0.99.
                decimal v = Math.Clamp(value, 0m, 0.99m);
                if (!SetProperty(ref remiseSupplementaire, v, nameof(RemiseSupplementaire)))
                    return;
                RaisePropertyChanged(nameof(RemiseSupplementaireSaisie));
                RecalculerNet();
                RaiseConditions();
            }
        }

        [NotMapped]
        public decimal RemiseSupplementaireSaisie
        {
            // The entry form is a percentage: 0.03 shows as 3. The setter divides by 100, and
            // negative entries become 0 before the clamp.
            get => Math.Round(remiseSupplementaire * 100, 2);
            set => RemiseSupplementaire = Math.Max(0, value) / 100m;
        }

        [NotMapped]
        public decimal ValeurBonusSaisie
        {
            get => BonusUnite.VersSaisie(typeBonus, valeurBonus);
            set => ValeurBonus = BonusUnite.DepuisSaisie(typeBonus, value);
        }

        [NotMapped]
        public bool HasBonus => valeurBonus > 0;

        /// Date de péremption de la boîte.
        private DateTime? expiration;
        public DateTime? Expiration
        {
            get => expiration;
            set
            {
                if (SetProperty(ref expiration, value, nameof(Expiration)))
                    RaiseRisque();
            }
        }

        private void RaiseRisque()
        {
            RaisePropertyChanged(nameof(RisqueExpiration));
            RaisePropertyChanged(nameof(RisqueExpirationInfo));
        }

        /// Jours pour écouler le stock + la commande au rythme actuel.
        private decimal? JoursPourEcouler => velocite > 0
            ? (qteStock + qteCommandee) / velocite
            : null;

        /// <summary>
        /// Risque que le stock périme avant écoulement. Horizon utile = jours
        /// restants − délai de livraison. Jusqu'à 75 % de l'horizon : faible ;
        /// jusqu'à 100 % : moyen ; dépassé : élevé.
        /// </summary>
        [NotMapped]
        public RisqueEcoulement RisqueExpiration
        {
            get
            {
                // With no expiry date the risk is unknown, not high.
                if (expiration is not DateTime exp)
                    return RisqueEcoulement.Indetermine;
                int joursAvantPeremption = (exp.Date - DateTime.Today).Days;
                // The useful horizon removes the delivery delay. Example: expiry in 40 days − 7 =
                // 33 days to sell through.
                int horizon = joursAvantPeremption - DelaiLivraisonJours;
                // Déjà périmé, également pour un produit jamais vendu.
                if (horizon <= 0)
                    return RisqueEcoulement.Eleve;
                // JoursPourEcouler is null when velocity is zero or less: the stock will expire
                // with no turnover.
                if (JoursPourEcouler is not decimal jours)
                    return RisqueEcoulement.Eleve;          // périme, aucune rotation
                // Zero days happens only with velocity > 0 and no stock and nothing ordered. There
                // is nothing to sell, so no risk is assigned.
                if (jours <= 0)
                    return RisqueEcoulement.Indetermine;
                // Example: 30 days to sell through ÷ 33 useful days = 0.91, which gives Moyen. At
                // 0.75 or less it is Faible; above 1.0 it is Eleve.
                decimal ratio = jours / horizon;
                if (ratio <= 0.75m)
                    return RisqueEcoulement.Faible;
                if (ratio <= 1.0m)
                    return RisqueEcoulement.Moyen;
                return RisqueEcoulement.Eleve;
            }
        }

        /// Détail du calcul, affiché en tooltip du voyant.
        [NotMapped]
        public string RisqueExpirationInfo
        {
            get
            {
                if (expiration is not DateTime exp)
                    return "Saisir la péremption pour évaluer le risque d'écoulement.";
                int joursAvantPeremption = (exp.Date - DateTime.Today).Days;
                // Unlike RisqueExpiration, this test uses the raw days to expiry, not the horizon
                // minus delivery. A lot expiring within 7 days can therefore show a negative
                // "jours utiles" value here.
                if (joursAvantPeremption <= 0)
                    return "Lot déjà périmé ou expire aujourd'hui.";
                if (velocite <= 0)
                    return "Aucune rotation — risque d'écoulement élevé.";
                decimal aEcouler = qteStock + qteCommandee;
                // Velocity is positive at this point, so JoursPourEcouler is not null; the ?? 0
                // only satisfies the nullable type.
                decimal jours = JoursPourEcouler ?? 0;
                int horizon = joursAvantPeremption - DelaiLivraisonJours;
                return $"À écouler {aEcouler:N0} (stock {qteStock:N0} + cmd {qteCommandee:N0}) " +
                       $"en ~{jours:N0} j — ~{horizon} j utiles avant péremption " +
                       $"(livraison {DelaiLivraisonJours} j déduite, expire dans {joursAvantPeremption} j).";
            }
        }

        /// <summary>
        /// The same 7-day delay feeds both the risk level and its tooltip, so both stay consistent.
        /// </summary>
        private const int DelaiLivraisonJours = 7;

        private DelegateCommand _dispoCmd;
        [NotMapped]
        public ICommand MarquerDispoCommand =>
            _dispoCmd ?? (_dispoCmd = new DelegateCommand(() =>
            {
                Disponibilite = DisponibiliteFournisseur.DISPONIBLE;
                // Disponibilite is set before the quantity is restored, so the status change and
                // its signals are raised before any quantity recount.
                RestaurerQteSiVide();
            }));

        private DelegateCommand _ruptCmd;
        [NotMapped]
        public ICommand MarquerRuptureCommand =>
            _ruptCmd ?? (_ruptCmd = new DelegateCommand(() =>
                Disponibilite = DisponibiliteFournisseur.NON_DISPONIBLE));

        private DelegateCommand _quotaCmd;
        [NotMapped]
        public ICommand MarquerQuotaCommand =>
            _quotaCmd ?? (_quotaCmd = new DelegateCommand(() =>
            {
                Disponibilite = DisponibiliteFournisseur.DISPONIBLE_QUOTA;
                RestaurerQteSiVide();
            }));

        /// Revenir « Disponible » ou « Quota » d'une ligne manuelle vidée à la main -- sinon elle
        /// disparaîtrait du bon une fois enregistrée (commande vide = non enregistrée).
        private void RestaurerQteSiVide()
        {
            // The quantity is restored only when it was emptied and the engine had a suggestion. A
            // quantity the user entered is never overwritten.
            if (QteCommandee <= 0 && QteSuggere > 0)
                QteCommandee = QteSuggere;
        }

        private CommandeSet commande;
        public virtual CommandeSet Commande
        {
            get => commande;
            set
            {
                SetProperty(ref commande, value, nameof(Commande));
            }
        }

        private ProduitSet produit;
        public virtual ProduitSet Produit
        {
            get => produit;
            set
            {
                SetProperty(ref produit, value, nameof(Produit));
            }
        }

        #endregion Colonnes

        #region Non mappées (EF)

        private string nomProduit;
        [NotMapped]
        public string NomProduit
        {
            get => nomProduit;
            set
            {
                SetProperty(ref nomProduit, value, nameof(NomProduit));
            }
        }

        private Guid? fournisseurId;
        [NotMapped]
        public Guid? FournisseurId
        {
            get => fournisseurId;
            set
            {
                SetProperty(ref fournisseurId, value, nameof(FournisseurId));
            }
        }

        private string nomFournisseur;
        [NotMapped]
        public string NomFournisseur
        {
            get => nomFournisseur;
            set
            {
                SetProperty(ref nomFournisseur, value, nameof(NomFournisseur));
            }
        }

        private TypeBonus dernierTypeBonus;
        /// Dernier bonus connu chez ce fournisseur (BL précédent ou offre importée).
        [NotMapped]
        public TypeBonus DernierTypeBonus
        {
            get => dernierTypeBonus;
            set
            {
                SetProperty(ref dernierTypeBonus, value, nameof(DernierTypeBonus));
            }
        }

        private decimal dernierValeurBonus;
        [NotMapped]
        public decimal DernierValeurBonus
        {
            get => dernierValeurBonus;
            set
            {
                if (SetProperty(ref dernierValeurBonus, value, nameof(DernierValeurBonus)))
                {
                    RaisePropertyChanged(nameof(ADejaUnBonus));
                    RaisePropertyChanged(nameof(DernierBonusLabel));
                }
            }
        }

        [NotMapped]
        public bool ADejaUnBonus => dernierValeurBonus > 0;
        [NotMapped]
        public string DernierBonusLabel => dernierValeurBonus <= 0 ? "—"
            : (dernierTypeBonus == TypeBonus.Ristourne
                ? "Remise " + BonusUnite.Afficher(dernierTypeBonus, dernierValeurBonus)
                : (dernierTypeBonus == TypeBonus.UG_Qte
                    ? "UG +" + BonusUnite.Afficher(dernierTypeBonus, dernierValeurBonus)
                    : "UG " + BonusUnite.Afficher(dernierTypeBonus, dernierValeurBonus)));

        private static string TypeBonusLabel(TypeBonus t) => t switch
        {
            TypeBonus.Ristourne => "Ristourne",
            TypeBonus.UG_Pourcent => "UG %",
            TypeBonus.UG_Qte => "UG Qté",
            _ => t.ToString()
        };

        private decimal qteStock;
        [NotMapped]
        public decimal QteStock
        {
            get => qteStock;
            set => SetProperty(ref qteStock, value, nameof(QteStock));
        }

        private decimal velocite;
        /// Ventes par jour du produit.
        [NotMapped]
        public decimal Velocite
        {
            get => velocite;
            set
            {
                if (SetProperty(ref velocite, value, nameof(Velocite)))
                {
                    RaisePropertyChanged(nameof(VelociteHebdo));
                    RaisePropertyChanged(nameof(VelociteMensuelle));
                }
            }
        }

        [NotMapped]
        public decimal VelociteHebdo => velocite * 7;
        [NotMapped]
        public decimal VelociteMensuelle => velocite * 30;

        [NotMapped]
        public NiveauRotation NiveauRotation
        {
            get
            {
                // Thresholds are weekly sales: under 1 box a week is Faible, under 7 (one a day)
                // is Moyenne, 7 or more is Forte.
                if (VelociteHebdo <= 0) return NiveauRotation.Nulle;
                if (VelociteHebdo < 1) return NiveauRotation.Faible;
                if (VelociteHebdo < 7) return NiveauRotation.Moyenne;
                return NiveauRotation.Forte;
            }
        }

        [NotMapped]
        public NiveauUrgence NiveauUrgence
        {
            get
            {
                // Order matters: no sales means Dormant even with zero stock. Zero stock with
                // sales means Rupture, whatever the stored coverage days.
                if (velocite <= 0)
                    return NiveauUrgence.Dormant;
                if (qteStock <= 0)
                    return NiveauUrgence.Rupture;
                if (joursDeCouverture < SeuilCritique)
                    return NiveauUrgence.Critique;
                if (joursDeCouverture < SeuilSurveiller)
                    return NiveauUrgence.Surveiller;
                return NiveauUrgence.Confortable;
            }
        }

        // Critique : moins que la couverture visée du grossiste — risque de
        // rupture réel ; Surveiller : jusqu'à deux couvertures visées.
        private decimal SeuilCritique => CouvertureViseeJours > 0 ? CouvertureViseeJours : 7;
        /// <summary>
        /// Example: a target of 3 days gives max(6, 7) = 7. A target of 10 gives max(20, 14) = 20.
        /// With no target the thresholds fall back to 7 and 21 days.
        /// </summary>
        private decimal SeuilSurveiller =>
            CouvertureViseeJours > 0
                ? Math.Max(2 * CouvertureViseeJours, CouvertureViseeJours + 4)
                : 21;

        private decimal joursDeCouverture;
        [NotMapped]
        public decimal JoursDeCouverture
        {
            get => joursDeCouverture;
            set => SetProperty(ref joursDeCouverture, value, nameof(JoursDeCouverture));
        }

        /// Montant de la ligne : les boîtes commandées, ristourne et remises déduites.
        [NotMapped]
        public decimal MontantLigne
        {
            get
            {
                // Boîte connue : ristourne affectée sur le prix de catalogue → net dès la
                // saisie, sans repasser par 0.
                if (prixTarif > 0)
                    return Arrondi(QteCommandee * prixTarif
                        * (1 - (typeBonus == TypeBonus.Ristourne ? Math.Clamp(valeurBonus, 0m, 1m) : 0))
                        * (1 - remiseSupplementaire) * FacteurRemisePiece);
                // Without a catalogue price, the stored PrixAchat is the only price basis.
                return Arrondi(QteCommandee * PrixAchat);
            }
        }

        /// Montant affiché de la ligne — une boîte rompue chez le fournisseur ne compte pas.
        [NotMapped]
        public decimal MontantAffiche => Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE
            ? 0
            : MontantLigne;

        /// Arrondi au centime (milieu arrondi vers le haut).
        public static decimal Arrondi(decimal montant) => Math.Round(montant, 2, MidpointRounding.AwayFromZero);

        /// Gratuités d'une offre UG_Qte par quantité (« payees + gratuites ») :
        /// floor(qtePayee × gratuites / payees).
        public static decimal GratuitesOffre(decimal qtePayee, decimal gratuites, decimal payees)
            => qtePayee > 0 && gratuites > 0 && payees > 0
                ? Math.Floor(qtePayee * gratuites / payees)
                : 0;

        /// <summary>Compteurs de l'offre par quantité (« payées + gratuites ») : le nombre
        /// de gratuites suit la quantité commandée.</summary>
        [NotMapped]
        public decimal UgOffreGratuites { get; set; }
        [NotMapped]
        public decimal UgOffrePayees { get; set; }

        /// Facteur de remise sur facture (1 = aucune) — il s'applique au net de la ligne.
        private decimal facteurRemisePiece = 1m;
        public decimal FacteurRemisePiece
        {
            get => facteurRemisePiece;
            set
            {
                // A factor outside (0, 1] is read as "no discount" and becomes 1, not clamped to a
                // bound. Example: 0.98 = 2 % off the invoice; 1.5 becomes 1.
                var v = value <= 0 || value > 1 ? 1m : value;
                if (!SetProperty(ref facteurRemisePiece, v, nameof(FacteurRemisePiece))) return;
                RecalculerNet();
                RaiseConditions();
            }
        }

        private decimal prixTarif;
        /// <summary>Prix catalogue connu (recherche au scan) : le net se recalcule
        /// dès le choix du bonus, sans attendre la BD.</summary>
        public decimal PrixTarif
        {
            get => prixTarif;
            set
            {
                if (!SetProperty(ref prixTarif, value, nameof(PrixTarif))) return;
                RecalculerNet();
                RaiseConditions();
            }
        }

        /// Net par boîte = formule de l'import BL, expression à expression :
        /// ristourne → ROUND(catalogue × (1 − ristourne)) ; UG % → UG d'abord,
        /// |catalogue × payées ÷ (payées + UG)| ; UG en boîtes → |catalogue × payées ÷ (payées + UG)|.
        public static decimal NetParBoite(decimal tarif, TypeBonus type, decimal valeur, decimal qtePayee)
        {
            // Without a catalogue price the net is 0. Callers such as RecalculerNet return early
            // in that case.
            if (tarif <= 0) return 0;
            // No bonus, or a negative one, leaves the catalogue price, only rounded.
            if (valeur <= 0) return Arrondi(tarif);
            // Example UG %: catalogue 100, 10 bought, 20 % gives floor(2) = 2 free, so 100 × 10 /
            // 12 = 83.33. UG in boxes, 10 bought + 2 free gives the same 83.33. With no quantity,
            // UG % uses 100 / 1.2 = 83.33, and UG in boxes falls back to the catalogue price.
            return type switch
            {
                TypeBonus.Ristourne => Arrondi(tarif * (1 - Math.Clamp(valeur, 0m, 1m))),
                TypeBonus.UG_Pourcent when qtePayee > 0 =>
                    Arrondi(tarif * qtePayee / (qtePayee + Math.Floor(qtePayee * valeur))),
                TypeBonus.UG_Pourcent => Arrondi(tarif / (1 + valeur)),
                TypeBonus.UG_Qte when qtePayee > 0 =>
                    Arrondi(tarif * qtePayee / (qtePayee + Math.Floor(valeur))),
                _ => Arrondi(tarif),
            };
        }

        private void RecalculerNet()
        {
            // Without a catalogue price, PrixAchat stays as loaded (last purchase or database) and
            // is not reset to 0.
            if (prixTarif <= 0)
                return;
            // The line discount and the invoice factor come after the net per box, and the whole
            // is rounded once more. Example: net 83.33 × 0.97 × 0.98 = 79.21.
            PrixAchat = Arrondi(NetParBoite(prixTarif, typeBonus, valeurBonus, qteCommandee)
                * (1 - remiseSupplementaire) * facteurRemisePiece);
        }

        /// Gratuités attendues sur cette ligne (aperçu du calcul).
        [NotMapped]
        public decimal UgAttendues => valeurBonus > 0 && qteCommandee > 0
            ? typeBonus switch
            {
                TypeBonus.UG_Pourcent => Math.Floor(qteCommandee * valeurBonus),
                TypeBonus.UG_Qte => Math.Floor(valeurBonus),
                _ => 0
            }
            : 0;

        /// Remise monétaire de la ligne (aperçu).
        [NotMapped]
        public decimal RemiseAttendue
        {
            get
            {
                if (prixTarif <= 0 || qteCommandee <= 0)
                    return 0;
                decimal ristourne = typeBonus == TypeBonus.Ristourne && valeurBonus > 0
                    ? Math.Clamp(valeurBonus, 0m, 1m)
                    : 0;
                decimal brut = qteCommandee * prixTarif;
                // The discount is measured against the gross catalogue amount. Example: 10 × 100
                // with 5 % ristourne and 3 % extra gives 1000 − 1000 × 0.95 × 0.97 = 78.50.
                return Arrondi(brut - brut * (1 - ristourne) * (1 - remiseSupplementaire) * facteurRemisePiece);
            }
        }

        /// Garde anti-rebond entre le montage du net et le recalcul automatique.
        [NotMapped]
        public bool EnRecalcul { get; private set; }

        /// Bonus repris de l'ancien bon : les gratuités de l'offre par quantité suivent la quantité.
        [NotMapped]
        public bool BonusRepris { get; set; } = true;

        #endregion Non mappées (EF)

        #region Aperçu du calcul (non mappés)

        private decimal ugParBoitePayee;
        [NotMapped]
        public decimal UgParBoitePayee
        {
            get => ugParBoitePayee;
            set => SetProperty(ref ugParBoitePayee, value, nameof(UgParBoitePayee));
        }

        /// <summary>Libellé de l'offre par quantité du grossiste (ex. « 10+2 ») — indicateur seulement.</summary>
        [NotMapped]
        public string UgOffreLibelle { get; set; }

        /// <summary>Quand le fournisseur précise la date du tarif (BL), information
        /// seulement.</summary>
        [NotMapped]
        public DateTime? ConditionsDate { get; set; }

        /// Quantité saisie à la main : l'arrondi au palier ne l'augmente jamais.
        [NotMapped]
        public bool QteSaisie { get; set; }

        private Guid? fournisseurCibleId;
        /// <summary>Grossiste cible recalculé pour l'analyse — le « Commander chez » reflète ce calcul.</summary>
        [NotMapped]
        public Guid? FournisseurCibleId
        {
            get => fournisseurCibleId;
            set => SetProperty(ref fournisseurCibleId, value, nameof(FournisseurCibleId));
        }

        private string nomFournisseurCible;
        [NotMapped]
        public string NomFournisseurCible
        {
            get => nomFournisseurCible;
            set => SetProperty(ref nomFournisseurCible, value, nameof(NomFournisseurCible));
        }

        [NotMapped]
        public bool CibleManuelle { get; set; }

        [NotMapped]
        public string RupturesRecentes { get; set; }

        private decimal qteInstances;
        /// <summary>Boîtes encore dues à des instances ouvertes (attendues, non couvertes par le stock).</summary>
        [NotMapped]
        public decimal QteInstances
        {
            get => qteInstances;
            set => SetProperty(ref qteInstances, value, nameof(QteInstances));
        }

        /// Stock des équivalents seuls (DCI) — le stock du produit est d'abord consommé.
        [NotMapped]
        public decimal QteStockEquivalents => Math.Max(0, QteStockDci - qteStock);

        [NotMapped]
        public string UniteBonus => BonusUnite.EnPourcentage(typeBonus) ? "%" : "bte(s)";

        /// Précision de la saisie du bonus : entier en boîtes, 2 décimales en % (liste : 12,5 %).
        [NotMapped]
        public int DecimalesBonus => BonusUnite.EnPourcentage(typeBonus) ? 2 : 0;

        private decimal colis;
        /// <summary>Taille du colis du produit (paquet groupé usine) : la suggestion est arrondie au multiple supérieur. 1 ou moins = pas de colis.</summary>
        [NotMapped]
        public decimal Colis
        {
            get => colis;
            set
            {
                // The pack size is kept as a whole number of at least 0. Example: 12.7 becomes 12.
                // A value of 1 or less means no pack rounding.
                if (SetProperty(ref colis, Math.Max(0, Math.Floor(value)), nameof(Colis)))
                    RaisePropertyChanged(nameof(ExplicationSuggestion));
            }
        }

        /// <summary>Grossiste chez qui le produit est encore disponible.</summary>
        [NotMapped]
        public Guid? DisponibiliteChez { get; set; }

        /// Rupture notée dans une commande ANCIENNE -- avec le grossiste chez qui,
        /// pour l'attribuer au bon.
        [NotMapped]
        public string RuptureAncienneChez { get; set; }

        /// <summary>Rupture notée dans une commande ancienne, sans trace chez un grossiste.</summary>
        [NotMapped]
        public string RuptureAncienne { get; set; }

        /// Âge du quota (noté dans une ancienne commande) en jours -- « scan ancien : redemander ».
        [NotMapped]
        public int? QuotaAncienJours { get; set; }

        [NotMapped]
        public HashSet<Guid> QuotasServis { get; } = new HashSet<Guid>();

        [NotMapped]
        public Dictionary<Guid, DateTime> DatesAnnonces { get; } = new Dictionary<Guid, DateTime>();

        [NotMapped]
        public Dictionary<Guid, decimal> QuotasConnus { get; } = new Dictionary<Guid, decimal>();

        [NotMapped]
        public HashSet<Guid> FournisseursEnRupture { get; } = new HashSet<Guid>();

        private int? ageAnnonceJours;
        /// Âge en jours de la disponibilité notée — ajouté au signal de la ligne.
        [NotMapped]
        public int? AgeAnnonceJours
        {
            get => ageAnnonceJours;
            set
            {
                if (SetProperty(ref ageAnnonceJours, value, nameof(AgeAnnonceJours)))
                {
                    RaisePropertyChanged(nameof(SignalLigne));
                    RaisePropertyChanged(nameof(SignauxLigne));
                }
            }
        }

        private bool nonSubstituable;
        /// <summary>Marge thérapeutique étroite (coumarines, immunosuppresseurs, antiépileptiques) :
        /// jamais couverte par une autre marque — fiche du médicament. Visible et modifiable.</summary>
        [NotMapped]
        public bool NonSubstituable
        {
            get => nonSubstituable;
            set => SetProperty(ref nonSubstituable, value, nameof(NonSubstituable));
        }

        private decimal stockMinimum;
        /// <summary>Plancher de stock du produit : la suggestion ne descend pas en dessous
        /// (entiers, 0 = pas de plancher).</summary>
        [NotMapped]
        public decimal StockMinimum
        {
            get => stockMinimum;
            // The minimum stock is kept as a whole number of at least 0, so 0 means no floor.
            set => SetProperty(ref stockMinimum, Math.Max(0, Math.Floor(value)), nameof(StockMinimum));
        }

        private decimal prixVente;
        /// <summary>Prix de vente actuel : dès que le coût est connu, la marge se calcule
        /// sur coût ET prix de vente.</summary>
        [NotMapped]
        public decimal PrixVente
        {
            get => prixVente;
            set { if (SetProperty(ref prixVente, value, nameof(PrixVente))) RaiseMarge(); }
        }

        private decimal margeMinimum;
        /// <summary>Marge minimum du produit (fraction, 0,3 = 30 %) : sous ce
        /// seuil l'achat est signalé.</summary>
        [NotMapped]
        public decimal MargeMinimum
        {
            get => margeMinimum;
            set { if (SetProperty(ref margeMinimum, Math.Max(0, value), nameof(MargeMinimum))) RaiseMarge(); }
        }

        /// Marge sur le net de la ligne rapportée au COÛT (fraction) — null si le
        /// prix de vente est inconnu. 0,3 = 30 %.
        [NotMapped]
        public decimal? MargeSurCout =>
            prixVente > 0 && PrixAchat > 0 ? (prixVente - PrixAchat) / PrixAchat : null;

        /// Chiffres clés de la ligne, affichés tels quels : qté commandée (+ gratuites → qté reçue),
        /// net, marge.
        [NotMapped]
        public string ChiffresCles
        {
            get
            {
                if (qteCommandee <= 0) return null;
                var ci = CultureInfo.CurrentCulture;
                decimal ug = UgAttendues;
                string s = ug > 0
                    ? $"{(qteCommandee + ug).ToString("0.##", ci)} reçues = " +
                      $"{qteCommandee.ToString("0.##", ci)} payées + {ug.ToString("0.##", ci)} gratuite(s)"
                    : qteCommandee.ToString("0.##", ci) + " commandée(s)";
                if (PrixAchat > 0)
                    s += $" · net {PrixAchat.ToString("N2", ci)} DA" + (PrixEstime ? " (estimé)" : "");
                if (MargeSurCout is decimal m)
                {
                    s += $" · marge {(m * 100).ToString("0", ci)} % du coût";
                    // Pourcentage du prix de vente aussi.
                    if (prixVente > 0)
                        s += $" ({((prixVente - PrixAchat) / prixVente * 100).ToString("0", ci)} % du prix de vente)";
                }
                if (MargeFaible && PrixAchat > 0)
                {
                    // Vendre-au-minimum : le prix d'achat majoré de la marge souhaitée,
                    // arrondi au dinar supérieur — juste sous ce prix on repasse sous le seuil.
                    decimal seuil = margeMinimum > 0 ? margeMinimum : 0.10m;
                    // The price is rounded up to the whole dinar, so selling at that price stays
                    // at or above the threshold.
                    s += $" · pour {(seuil * 100).ToString("0", ci)} % : vendre {Math.Ceiling(PrixAchat * (1 + seuil)).ToString("N0", ci)} DA";
                }
                return s;
            }
        }

        /// Marge sur le coût sous le minimum du PRODUIT (plancher 10 %).
        [NotMapped]
        public bool MargeFaible =>
            MargeSurCout is decimal m
            && m < (margeMinimum > 0 ? margeMinimum : 0.10m);

        /// <summary>Pastille de marge — « ⚠ N % » sous le seuil. Null : pas de tarif.</summary>
        [NotMapped]
        public string MargeTexte => MargeSurCout is decimal m
            ? (m <= 0 || MargeFaible ? "⚠ " : "") + (m * 100).ToString("0", CultureInfo.CurrentCulture) + " %"
            : null;

        /// Marge dite au texte : prix de vente, part sur le coût et sur le prix de vente, et point d'alerte.
        [NotMapped]
        public string MargeLabel
        {
            get
            {
                if (MargeSurCout is not decimal m) return null;
                var ci = CultureInfo.CurrentCulture;
                // MargeSurCout is not null here, so prixVente > 0 and the division is defined.
                decimal partVente = (prixVente - PrixAchat) / prixVente;
                string s = $"Prix de vente actuel {prixVente.ToString("N2", ci)} DA · " +
                           $"marge {(m * 100).ToString("0.#", ci)} % sur le coût " +
                           $"({(partVente * 100).ToString("0.#", ci)} % du prix de vente), au net de cette ligne";
                // A zero or negative margin outranks the "low margin" message.
                if (m <= 0)
                    s += " — VENTE À PERTE";
                else if (MargeFaible)
                    s += margeMinimum > 0
                        ? " — sous le minimum du produit (" + (margeMinimum * 100).ToString("0.#", ci) + " %)"
                        : " — marge faible (< 10 %)";
                return s;
            }
        }

        private void RaiseMarge()
        {
            RaisePropertyChanged(nameof(MargeLabel));
            RaisePropertyChanged(nameof(MargeTexte));
            RaisePropertyChanged(nameof(MargeFaible));
            RaisePropertyChanged(nameof(MargeSurCout));
            RaisePropertyChanged(nameof(ChiffresCles));
            RaisePropertyChanged(nameof(SignalLigne));
            RaisePropertyChanged(nameof(SignauxLigne));
        }

        /// <summary>Quantité palier : plus petite quantité achetée pour obtenir une
        /// gratuité de plus. Null : pas de bonus UG % ni d'offre par quantité.</summary>
        [NotMapped]
        public decimal? PalierUgSuivant =>
            qteCommandee > 0 && valeurBonus > 0 && (typeBonus == TypeBonus.UG_Pourcent || (typeBonus == TypeBonus.UG_Qte && UgOffrePayees > 0 && UgOffreGratuites > 0))
                ? typeBonus == TypeBonus.UG_Pourcent
                    ? Math.Ceiling((Math.Floor(qteCommandee * valeurBonus) + 1) / valeurBonus)
                    : Math.Ceiling((GratuitesOffre(qteCommandee, UgOffreGratuites, UgOffrePayees) + 1) * UgOffrePayees / UgOffreGratuites)
                : null;

        /// Gratuités gagnées par la quantité q selon le bonus de la ligne.
        private decimal GratuitesA(decimal q) => typeBonus switch
        {
            TypeBonus.UG_Pourcent => Math.Floor(q * valeurBonus),
            TypeBonus.UG_Qte when UgOffrePayees > 0 => GratuitesOffre(q, UgOffreGratuites, UgOffrePayees),
            _ => 0
        };

        /// <summary>Illustration du palier UG suivant : gratuités, net par boîte, surcoût et jours de stock en plus.</summary>
        [NotMapped]
        public string PalierUgInfo
        {
            get
            {
                if (PalierUgSuivant is not decimal q || prixTarif <= 0) return null;
                var ci = CultureInfo.CurrentCulture;
                decimal g2 = GratuitesA(q);
                // For UG in boxes, NetParBoite expects the number of free boxes, so the count at
                // the tier is passed in, not the stored value.
                decimal net = Arrondi(NetParBoite(prixTarif, typeBonus, typeBonus == TypeBonus.UG_Qte ? g2 : valeurBonus, q)
                    * (1 - remiseSupplementaire) * facteurRemisePiece);
                decimal supp = q - qteCommandee;
                decimal cout = Arrondi(supp * prixTarif * (1 - remiseSupplementaire) * facteurRemisePiece);
                // These are the extra boxes received at the tier (paid and free) compared with
                // today's order. UgAttendues uses the stored bonus, not the tier's free boxes.
                decimal gratuites = q + g2 - qteCommandee - UgAttendues;
                // Durée en jours de vente de ces boîtes en plus — au rythme retenu s'il est
                // connu (saison), sinon la rotation du produit.
                decimal rythme = VelociteRetenue > 0 ? VelociteRetenue : velocite;
                string jours = rythme > 0
                    ? ", ≈ " + (gratuites / rythme).ToString("0.#", ci) + " j de stock en plus" : "";
                return $"Palier d'UG : à {q.ToString("0", ci)} payée(s), {g2.ToString("0", ci)} gratuite(s) — net {net.ToString("N2", ci)} " +
                       $"au lieu de {PrixAchat.ToString("N2", ci)} (+{supp.ToString("0", ci)} boîte(s) payée(s), +{cout.ToString("N2", ci)} DA{jours}).";
            }
        }

        /// <summary>UG presque atteinte (écart ≤ 25 % de la quantité, ou ≤ 2) — signal, pas d'action automatique.</summary>
        [NotMapped]
        public bool PalierUgProche =>
            PalierUgSuivant is decimal q
            && q - qteCommandee <= Math.Max(2, Math.Ceiling(qteCommandee * 0.25m));

        /// <summary>Laboratoire du produit — base des packagings directs et dégressifs du bon.</summary>
        [NotMapped]
        public int? LaboratoireId { get; set; }
        [NotMapped]
        public string Laboratoire { get; set; }

        /// Quantité payée du palier du bon QUI MATCHE le produit (filtre des packages).
        [NotMapped]
        public decimal? PalierOffreQte { get; set; }

        /// <summary>Palier cible de l'arrondi palier : la plus petite quantité qui
        /// lance les gratuités — celle du bon QUI MATCHE le produit si présente,
        /// sinon le palier UG calculé.</summary>
        [NotMapped]
        public decimal? PalierCible => PalierOffreQte ?? PalierUgSuivant;

        private int couvertureProduitJours;
        /// <summary>Couverture propre au produit en jours (surcharge du fournisseur,
        /// héritée et ajustable — ventes du produit uniquement). 0 : la couverture
        /// du fournisseur s'applique.</summary>
        [NotMapped]
        public int CouvertureProduitJours
        {
            get => couvertureProduitJours;
            set => SetProperty(ref couvertureProduitJours, Math.Max(0, value), nameof(CouvertureProduitJours));
        }

        private string offreAppliquee;
        /// <summary>Packaging du bon DÉJÀ inclus dans la quantité suggérée (plus petit
        /// palier atteint) — information, jamais une quantité ajoutée par la couverture.</summary>
        [NotMapped]
        public string OffreAppliquee
        {
            get => offreAppliquee;
            set
            {
                if (SetProperty(ref offreAppliquee, value, nameof(OffreAppliquee)))
                    RaisePropertyChanged(nameof(ConditionsLabel));
            }
        }

        private string offrePalierNonAtteint;
        /// <summary>Vigilance des offres du bon dans leurs conditions : palier encore
        /// trop loin de la suggestion, ou offre non appliquée. Signal, pas d'action automatique.</summary>
        [NotMapped]
        public string OffrePalierNonAtteint
        {
            get => offrePalierNonAtteint;
            set => SetProperty(ref offrePalierNonAtteint, value, nameof(OffrePalierNonAtteint));
        }

        /// Mémoire du moteur : quantité brute (couverture, avant tout palier) pour raisonner sur la suggestion.
        [NotMapped]
        public decimal QteSuggereBrute { get; set; }

        private decimal qteCouverteEquivalents;
        /// <summary>Boîtes du produit couvertes par du stock équivalent (DCI).</summary>
        [NotMapped]
        public decimal QteCouverteEquivalents
        {
            get => qteCouverteEquivalents;
            set => SetProperty(ref qteCouverteEquivalents, value, nameof(QteCouverteEquivalents));
        }

        /// <summary>Vente /jour de ce produit l'an dernier sur la fenêtre de pic de saison.</summary>
        [NotMapped]
        public decimal VelociteAnDernier { get; set; }

        /// Saison portée par la molécule : le pic des autres marques tire la commande.
        [NotMapped]
        public bool SaisonParMolecule { get; set; }

        [NotMapped]
        public decimal VelocitePicRetenue { get; set; }

        /// Marge thérapeutique étroite décidée AUTOMATIQUEMENT : jamais couverte
        /// par une autre marque.
        [NotMapped]
        public bool NonSubstituableAuto { get; set; }

        [NotMapped]
        public bool EnSaison { get; set; }

        [NotMapped]
        public decimal VelociteMoyenneAn { get; set; }

        [NotMapped]
        public bool EnPleinPic { get; set; }

        [NotMapped]
        public int PicDansJours { get; set; }

        [NotMapped]
        public bool PicLointain { get; set; }

        /// Vitesse de consommation retenue pour l'horizon (saison/tendance), ≥ 0.
        [NotMapped]
        public decimal VelociteRetenue { get; set; }

        // Le stock des équivalents couvre à lui seul la quantité brute.
        [NotMapped]
        public bool EquivalentsCouvrent => QteStockEquivalents > 0 && QteSuggereBrute > 0
            && QteStockEquivalents >= QteSuggereBrute;

        private string meilleurAilleurs;
        [NotMapped]
        public string MeilleurAilleurs
        {
            get => meilleurAilleurs;
            set => SetProperty(ref meilleurAilleurs, value, nameof(MeilleurAilleurs));
        }

        [NotMapped]
        public string SignalLigne => Signaux().FirstOrDefault();

        /// <summary>Tous les signaux actifs de la ligne — affichés tous en tooltip, jamais
        /// un seul (rupture + ancienne, déjà en bon + palier…).</summary>
        [NotMapped]
        public string SignauxLigne
        {
            get
            {
                var l = Signaux().ToList();
                return l.Count > 0 ? string.Join(" · ", l) : null;
            }
        }
        private static System.Globalization.CultureInfo Fr => System.Globalization.CultureInfo.CurrentCulture;
        /// <summary>
        /// Signals are yielded in priority order: SignalLigne shows only the first one, so moving a
        /// block changes what the single badge says. SignauxLigne joins them all with " · ".
        /// </summary>
        private IEnumerable<string> Signaux()
        {
            // Rupture chez son grossiste : signalée en premier pour la reporter ailleurs.
            if (bloqueeChezSonGrossiste)
                yield return UnSeulGrossiste
                    ? "Rupture : « Commander chez » au volet"
                    : "Rupture chez son grossiste : à répartir";
            // The age suffix is shown only when it is positive; an announcement of age 0 adds
            // nothing.
            string age = AgeAnnonceJours is int a && a > 0 ? $" ({a} j)" : "";
            if (disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE)
                yield return "Rupture notée" + age;
            if (disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA)
                yield return (QteSaisie ? $"Quota : {qteCommandee.ToString("0", Fr)}" : "Quota : accordée ?") + age;
            // A recent out-of-stock is shown here only when the line is blocked at its own
            // wholesaler. Otherwise it falls to the "Ailleurs" signal further down, so it never
            // shows twice.
            bool ruptureIci = !string.IsNullOrEmpty(RupturesRecentes) && bloqueeChezSonGrossiste;
            if (ruptureIci) yield return SignalRuptureRecente(RupturesRecentes);
            if (qteInstances > 0)
                yield return NonSubstituableAuto
                    ? $"Instances : {qteInstances:0} · même marque"
                    : $"Instances : {qteInstances:0} bte(s)";
            if (qteStock <= 0 && velocite > 0)
                yield return "Stock épuisé";
            if (!string.IsNullOrEmpty(offrePalierNonAtteint))
                yield return offrePalierNonAtteint.Contains("non appliquée", StringComparison.OrdinalIgnoreCase)
                             || offrePalierNonAtteint.Contains("non calculé", StringComparison.OrdinalIgnoreCase)
                    ? "Offre non appliquée" : "Palier d'offre";
            // Loss comes before a low margin, and "prix estimé" shows alone only when neither
            // applies and something is ordered.
            if (MargeSurCout is decimal marge && marge <= 0)
                yield return PrixEstime ? "Vente à perte (estimé)" : "Vente à perte";
            else if (MargeFaible) yield return PrixEstime ? "Marge faible (estimé)" : "Marge faible";
            else if (PrixEstime && qteCommandee > 0) yield return "Prix estimé";
            if (!string.IsNullOrEmpty(UgPerdue)) yield return "UG perdue ?";
            // Free boxes count toward the suggestion, so a typed-in quantity is flagged only if
            // paid + free falls short.
            if (QteSaisie && qteCommandee > 0 && qteCommandee + UgAttendues < QteSuggere)
                yield return $"Sous le suggéré ({QteSuggere.ToString("0.##", Fr)})";
            // Cible choisie à la main alors qu'une autre était proposée.
            if (!string.IsNullOrEmpty(RaisonCible) && CibleManuelle) yield return "Autre grossiste";
            if (!ruptureIci && SignalerRupturesAilleurs && !string.IsNullOrEmpty(RupturesRecentes))
                yield return "Ailleurs : " + SignalRuptureRecente(RupturesRecentes).Replace("Rupture ", "rupt. ");
            if (QuotaAncienJours is int qa) yield return $"Quota ancien ({qa} j) : redemander";
            if (!string.IsNullOrEmpty(RuptureAncienne))
                yield return string.IsNullOrEmpty(RuptureAncienneChez) ? "Rupture ancienne : redemander" : "Rupt. ancienne " + RuptureAncienneChez + " : redemander";
            if (qteEnCommande > 0)
                yield return BonOuvertDepuis is DateTime depuis && (DateTime.Today - depuis.Date).TotalDays >= 3
                    ? $"Déjà en bon : {qteEnCommande.ToString("0.##", Fr)} ({(DateTime.Today - depuis.Date).TotalDays:0} j)"
                    : "Déjà en bon : " + qteEnCommande.ToString("0.##", Fr);
            if (!string.IsNullOrEmpty(offreAppliquee) && OffreFin is DateTime fin && (fin.Date - DateTime.Today).TotalDays <= 7)
                yield return $"Offre jusqu'au {fin:dd/MM}";
            if (SignalerPalier && PalierUgProche)
                yield return $"UG +1 à {PalierUgSuivant:0}";
            // Hors colis and Carton exclude each other: a quantity that is not a multiple of the
            // pack size is warned, and an exact multiple is confirmed.
            if (colis > 1 && qteCommandee > 0 && qteCommandee % colis != 0)
                yield return $"Hors colis ({colis:0})";
            else if (colis > 1 && qteCommandee > 0)
                yield return $"Carton de {colis:0}";
            // Only one season or offer badge is shown, chosen in this order. A retained velocity
            // more than 20 % above recent sales also counts as a peak without the EnSaison flag.
            if (EnPleinPic)
                yield return "En plein pic";
            else if (EnSaison && PicDansJours > 0)
                yield return $"Pic de saison dans {PicDansJours} j";
            else if (EnSaison || (VelociteRetenue > velocite * 1.2m && velocite >= 0 && VelociteRetenue > 0))
                yield return "Pic de saison";
            else if (PicLointain)
                yield return $"Pic dans {PicDansJours} j";
            else if (!string.IsNullOrEmpty(offreAppliquee))
                yield return "Offre en cours";
            if (NonSubstituableAuto)
                yield return "Marge étroite : même marque";
            // Boxes already deducted thanks to equivalents come before the plain mention of
            // equivalent stock.
            if (qteCouverteEquivalents > 0)
                yield return $"−{qteCouverteEquivalents:0} (équivalents)";
            else if (QteStockEquivalents > 0 && QteSuggereBrute > 0)
                yield return $"Équiv. stock {QteStockEquivalents:0}";
        }

        /// Signal court d'une rupture récente : « Rupture X » ou « Quota X » selon le texte noté.
        internal static string SignalRuptureRecente(string ruptures)
        {
            // The text is read by its wording: a leading "Quota" makes it a quota, and the name is
            // taken after "chez " up to " le ". Example: "Rupture chez X le …" gives "Rupture X".
            // Without "chez " a generic label is returned.
            bool quota = ruptures.StartsWith("Quota", StringComparison.OrdinalIgnoreCase);
            int ichez = ruptures.IndexOf("chez ", StringComparison.OrdinalIgnoreCase);
            if (ichez < 0) return quota ? "Quota récent" : "Rupture récente";
            // 5 is the length of "chez ".
            string gros = ruptures[(ichez + 5)..];
            int ile = gros.IndexOf(" le ", StringComparison.OrdinalIgnoreCase);
            // ile > 0 and not ≥ 0: a name that starts with " le " is kept whole.
            if (ile > 0) gros = gros[..ile];
            return (quota ? "Quota " : "Rupture ") + gros.Trim();
        }

        [NotMapped]
        public string NomDispoDispo => "Disponible : " + NomProduit + (Disponibilite == DisponibiliteFournisseur.DISPONIBLE ? ", noté" : "");
        [NotMapped]
        public string NomDispoRupture => "Rupture : " + NomProduit + (Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE ? ", notée" : "");
        [NotMapped]
        public string NomDispoQuota => "Quota : " + NomProduit + (Disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA ? ", noté" : "");

        private bool unSeulGrossiste;
        /// <summary>Un seul grossiste : le signal de rupture renvoie au « Commander chez ».</summary>
        [NotMapped]
        public bool UnSeulGrossiste
        {
            get => unSeulGrossiste;
            set { if (SetProperty(ref unSeulGrossiste, value, nameof(UnSeulGrossiste))) { RaisePropertyChanged(nameof(SignalLigne)); RaisePropertyChanged(nameof(SignauxLigne)); } }
        }

        private bool signalerRupturesAilleurs = true;
        /// <summary>« Signaler les ruptures signalées ailleurs » : désactivé,
        /// on ne remonte plus les ruptures des autres grossistes — seulement celle du fournisseur choisi.</summary>
        [NotMapped]
        public bool SignalerRupturesAilleurs
        {
            get => signalerRupturesAilleurs;
            set { if (SetProperty(ref signalerRupturesAilleurs, value, nameof(SignalerRupturesAilleurs))) { RaisePropertyChanged(nameof(SignalLigne)); RaisePropertyChanged(nameof(SignauxLigne)); } }
        }

        [NotMapped]
        public bool SignalerPalier { get; set; } = true;

        /// <summary>Date du bon qui a mis la quantité en commande — signal « en bon depuis » au-delà de 3 j.</summary>
        [NotMapped]
        public DateTime? BonOuvertDepuis { get; set; }

        private string raisonCible;
        /// <summary>Pourquoi ce grossiste est suggéré (proposition moteur) — affiché tel quel.</summary>
        [NotMapped]
        public string RaisonCible
        {
            get => raisonCible;
            set { if (SetProperty(ref raisonCible, value, nameof(RaisonCible))) { RaisePropertyChanged(nameof(SignalLigne)); RaisePropertyChanged(nameof(SignauxLigne)); } }
        }

        private bool bloqueeChezSonGrossiste;
        /// <summary>Ligne en rupture chez son grossiste : à reporter sur un autre grossiste.</summary>
        [NotMapped]
        public bool BloqueeChezSonGrossiste
        {
            get => bloqueeChezSonGrossiste;
            // The if has no braces, so SignauxLigne is raised even when the value does not change.
            // Only SignalLigne is conditional.
            set { if (SetProperty(ref bloqueeChezSonGrossiste, value, nameof(BloqueeChezSonGrossiste))) RaisePropertyChanged(nameof(SignalLigne)); RaisePropertyChanged(nameof(SignauxLigne)); }
        }

        private int nbInstances;
        [NotMapped]
        public int NbInstances
        {
            get => nbInstances;
            set { if (SetProperty(ref nbInstances, value, nameof(NbInstances))) RaisePropertyChanged(nameof(InstancesInfo)); }
        }

        /// <summary>« n instances · x boîtes encore à commander ».</summary>
        [NotMapped]
        public string InstancesInfo => $"{nbInstances} instance(s) ouverte(s) attendent ce produit · {qteInstances:0.##} boîte(s) encore à commander pour elles — cliquer pour les voir et les ouvrir";

        private System.Collections.IList instancesListe;
        /// <summary>Les instances qui attendent ce produit.</summary>
        [NotMapped]
        public System.Collections.IList InstancesListe
        {
            get => instancesListe;
            set => SetProperty(ref instancesListe, value, nameof(InstancesListe));
        }

        private bool instancesOuvertes;
        [NotMapped]
        public bool InstancesOuvertes
        {
            get => instancesOuvertes;
            set => SetProperty(ref instancesOuvertes, value, nameof(InstancesOuvertes));
        }

        [NotMapped]
        public ICommand OuvrirUneInstanceCommand { get; set; }

        [NotMapped]
        public ICommand OuvrirInstancesCommand { get; set; }

        private string ugPerdue;
        /// Quantité qui échappe aux gratuités d'un packaging proche (ex. 10+2) —
        /// signal, pas d'action automatique.
        [NotMapped]
        public string UgPerdue
        {
            get => ugPerdue;
            // As in BloqueeChezSonGrossiste, only the first notification depends on the change.
            set { if (SetProperty(ref ugPerdue, value, nameof(UgPerdue))) RaisePropertyChanged(nameof(SignalLigne)); RaisePropertyChanged(nameof(SignauxLigne)); }
        }

        /// <summary>Fin de validité de l'offre d'origine — le signal d'échéance
        /// ne remonte que si l'offre se termine dans ≤ 7 j.</summary>
        [NotMapped]
        public DateTime? OffreFin { get; set; }

        /// <summary>Libellé des conditions de la ligne : « Remise 5 % → −12,00 DA + remise 2 % — offre : … ».</summary>
        [NotMapped]
        public string ConditionsLabel
        {
            get
            {
                var ci = CultureInfo.CurrentCulture;
                string remise = remiseSupplementaire > 0
                    ? $" + remise {(remiseSupplementaire * 100).ToString("0.##", ci)} %" : "";
                string pied = facteurRemisePiece < 1
                    ? $" + remise sur facture {((1 - facteurRemisePiece) * 100).ToString("0.##", ci)} %" : "";
                // With no bonus, the line and invoice discounts still show, after "Sans UG ni
                // remise de ligne".
                if (valeurBonus <= 0)
                    return (remise + pied).Length > 0 ? "Sans UG ni remise de ligne" + remise + pied : "Sans UG ni remise";
                var fr = CultureInfo.CurrentCulture;
                string cond = typeBonus switch
                {
                    TypeBonus.Ristourne => $"Remise {BonusUnite.VersSaisie(typeBonus, valeurBonus).ToString("0.##", fr)} %"
                                           + (RemiseAttendue > 0 ? " → −" + RemiseAttendue.ToString("N2", fr) + " DA" : ""),
                    TypeBonus.UG_Pourcent => $"UG {BonusUnite.VersSaisie(typeBonus, valeurBonus).ToString("0.##", fr)} %"
                                             + (UgAttendues > 0 ? " → +" + UgAttendues.ToString("0", fr) + " gratuite(s)" : ""),
                    TypeBonus.UG_Qte => (string.IsNullOrEmpty(UgOffreLibelle) ? "UG en boîtes" : "UG " + UgOffreLibelle) + " → +" + Math.Floor(valeurBonus).ToString("0", fr) + " gratuite(s)",
                    _ => "",
                };
                return cond + remise + pied + (string.IsNullOrEmpty(offreAppliquee) ? "" : " — offre : " + offreAppliquee);
            }
        }

        /// Relance l'explication quand ses entrées changent depuis la création de la vue (stock reçu…).
        public void RaiseExplication()
        {
            RaisePropertyChanged(nameof(ExplicationSuggestion));
            RaisePropertyChanged(nameof(ChiffresCles));
            RaisePropertyChanged(nameof(SignalLigne));
            RaisePropertyChanged(nameof(SignauxLigne));
            RaisePropertyChanged(nameof(EquivalentsCouvrent));
        }

        /// <summary>
        /// This refreshes everything derived from the price terms (quantity, bonus, discounts,
        /// catalogue price). RaiseMarge also refreshes the signals.
        /// </summary>
        private void RaiseConditions()
        {
            RaisePropertyChanged(nameof(MontantLigne));
            RaisePropertyChanged(nameof(UgAttendues));
            RaisePropertyChanged(nameof(RemiseAttendue));
            RaisePropertyChanged(nameof(ConditionsLabel));
            RaiseMarge();
            RaisePropertyChanged(nameof(PalierUgInfo));
            RaisePropertyChanged(nameof(PalierUgProche));
            RaisePropertyChanged(nameof(UniteBonus));
            RaisePropertyChanged(nameof(ExplicationSuggestion));
        }

        private decimal qteEnCommande;
        /// <summary>Quantité déjà incluse dans un bon non facturé (plus toute encore
        /// à livrer) — déjà déduite du suggéré : signal seulement.</summary>
        [NotMapped]
        public decimal QteEnCommande
        {
            get => qteEnCommande;
            set => SetProperty(ref qteEnCommande, value, nameof(QteEnCommande));
        }

        /// <summary>Couverture visée en jours (paramètre du grossiste, hérité), ajustable.</summary>
        [NotMapped]
        public int CouvertureViseeJours { get; set; }

        /// Part de la vente du produit dans le suggéré (boîtes) — affichée dans
        /// l'explication, distincte de la part de saison.
        [NotMapped]
        public decimal QteParLaVente { get; set; }

        /// Quantité à avoir arrondie au plus proche plutôt qu'au supérieur.
        [NotMapped]
        public bool ArrondiJuste { get; set; }

        /// Couverture de l'horizon retenu (jours) : produit > fournisseur > défaut, ajustable.
        [NotMapped]
        public int CouvertureRetenueJours { get; set; }

        /// <summary>Phrase-chiffres du moteur : « Rotation 1/jour × 10 j visés = 10 à avoir − stock 3 → 7 à recevoir », + part « saison » quand le pic de l'an dernier l'emporte sur la rotation récente.</summary>
        [NotMapped]
        public string ExplicationSuggestion
        {
            get
            {
                var ci = CultureInfo.CurrentCulture;
                // With no sales the explanation does not use the coverage formula. Only quantities
                // awaited by instances can justify a suggestion.
                if (velocite <= 0)
                    return qteInstances > 0
                        ? $"Pas de vente récente, mais {qteInstances.ToString("#,##0.##", ci)} boîte(s) attendue(s) par des instances → {QteSuggere.ToString("#,##0", ci)} à recevoir."
                        : "Aucune vente sur les 30 derniers jours : rien n'est suggéré pour ce produit.";
                // Horizon commande : la couverture retenue, sinon la couverture visée.
                decimal base_ = VelociteRetenue > 0 ? VelociteRetenue : velocite;
                int horizon = CouvertureRetenueJours > 0 ? CouvertureRetenueJours : CouvertureViseeJours;
                // Example: 1.3/day × 10 days = 13. Fractions are rounded up by default (12.1 gives
                // 13), or to the nearest with ArrondiJuste (12.5 gives 13, 12.4 gives 12). A
                // negative horizon counts as 0.
                decimal aAvoir = ArrondiJuste
                    ? Math.Round(base_ * Math.Max(0, horizon), MidpointRounding.AwayFromZero)
                    : Math.Ceiling(base_ * Math.Max(0, horizon));
                string s = $"Rotation {base_.ToString("0.##", ci)}/jour × {horizon} j visés"
                    + (couvertureProduitJours > 0 ? " (horizon propre au produit)" : "")
                    + " = " + aAvoir.ToString("#,##0", ci) + " à avoir";
                // The peak retained across the molecule takes priority over the product's own rate
                // from last year.
                decimal picRetenuAn = VelocitePicRetenue > 0 ? VelocitePicRetenue : VelociteAnDernier;
                if (EnPleinPic)
                    s = $"En plein pic de saison (l'an dernier {picRetenuAn.ToString("0.##", ci)}/jour, {velocite.ToString("0.##", ci)} ces 30 j, "
                      + $"moyenne de l'année {VelociteMoyenneAn.ToString("0.##", ci)}/jour) : stock de saison TENU — " + s;
                else if (EnSaison && PicDansJours > 0 && horizon > PicDansJours)
                    s = $"Saison{(SaisonParMolecule ? " de la MOLÉCULE (ses autres marques)" : "")} : pic l'an dernier de {picRetenuAn.ToString("0.##", ci)}/jour dans {PicDansJours} j "
                      + $"(contre {velocite.ToString("0.##", ci)} ces 30 j) — {PicDansJours} j au rythme récent puis {horizon - PicDansJours} j de stock de saison "
                      + $"au rythme du pic = {aAvoir.ToString("#,##0", ci)} à avoir";
                else if (VelociteRetenue > velocite)
                    s = $"Saison{(SaisonParMolecule ? " de la MOLÉCULE (ses autres marques)" : "")} : l'an dernier, dans les 6 semaines à venir, jusqu'à {VelociteRetenue.ToString("0.##", ci)}/jour " +
                        $"(contre {velocite.ToString("0.##", ci)} ces 30 j). " + s;
                if (qteInstances > 0)
                    s += " + " + qteInstances.ToString("#,##0.##", ci) + " attendue(s) par des instances";
                s += " − stock " + qteStock.ToString("#,##0.##", ci);
                if (qteEnCommande > 0)
                    s += " − déjà en commande " + qteEnCommande.ToString("#,##0.##", ci);
                if (qteCouverteEquivalents > 0)
                    s += " − " + qteCouverteEquivalents.ToString("#,##0.##", ci) + " couverte(s) par les équivalents en stock";
                s += " → " + QteSuggere.ToString("#,##0", ci) + " à recevoir.";
                if (NonSubstituableAuto)
                    s += " Marge thérapeutique étroite : jamais couvert par une autre marque (patient stabilisé).";
                // The floor explains the suggestion only when it produced more than the
                // sales-based calculation; otherwise it is a reminder.
                if (stockMinimum > 0 && QteSuggereBrute > QteParLaVente)
                    s += $" PLANCHER du produit : {stockMinimum.ToString("0", ci)} en stock"
                       + (qteInstances > 0 ? " + " + qteInstances.ToString("0.##", ci) + " attendue(s) par des instances" : "")
                       + $" − stock {qteStock.ToString("0.##", ci)}" + (qteEnCommande > 0 ? $" − en commande {qteEnCommande.ToString("0.##", ci)}" : "")
                       + $" = {QteSuggereBrute.ToString("0", ci)} : il l'emporte sur le calcul par la vente ({QteParLaVente.ToString("0", ci)}).";
                else if (stockMinimum > 0)
                    s += $" Plancher du produit : jamais moins de {stockMinimum.ToString("0", ci)} en stock.";
                if (colis > 1)
                    s += $" Colis de {colis.ToString("0", ci)} : arrondi au multiple supérieur.";
                decimal ug = UgAttendues;
                if (ug > 0 && qteCommandee > 0)
                    s += $" Avec l'UG : {qteCommandee.ToString("#,##0.##", ci)} payée(s) + {ug.ToString("0", ci)} gratuite(s).";
                return s;
            }
        }

        private decimal prixDernierAchat;
        /// <summary>PPA du dernier achat — affiché en référence.</summary>
        [NotMapped]
        public decimal PrixDernierAchat
        {
            get => prixDernierAchat;
            set => SetProperty(ref prixDernierAchat, value, nameof(PrixDernierAchat));
        }

        /// <summary>Prix pris sur le dernier achat et non sur le prix actuel du fournisseur.</summary>
        private bool prixEstime;
        public bool PrixEstime
        {
            get => prixEstime;
            set => SetProperty(ref prixEstime, value, nameof(PrixEstime));
        }

        private bool prixChezFournisseurChoisi;
        /// <summary>Prix affiché pris chez le fournisseur choisi en colonne Grossiste.</summary>
        [NotMapped]
        public bool PrixChezFournisseurChoisi
        {
            get => prixChezFournisseurChoisi;
            set => SetProperty(ref prixChezFournisseurChoisi, value, nameof(PrixChezFournisseurChoisi));
        }

        private List<EquivalentEntry> equivalents = new();
        /// <summary>Tout équivalent actif au catalogue (tarifé chez le fournisseur ou non) —
        /// la disponibilité se règle sur le stock, pas sur le tarif.</summary>
        [NotMapped]
        public List<EquivalentEntry> Equivalents
        {
            get => equivalents;
            set
            {
                if (SetProperty(ref equivalents, value, nameof(Equivalents)))
                {
                    RaisePropertyChanged(nameof(HasEquivalents));
                    RaisePropertyChanged(nameof(NbEquivalentsMasques));
                    RaisePropertyChanged(nameof(HasMasques));
                }
            }
        }

        private string codeDci;
        [NotMapped]
        public string CodeDci
        {
            get => codeDci;
            set => SetProperty(ref codeDci, value, nameof(CodeDci));
        }

        private string dciLabel;
        [NotMapped]
        public string DciLabel
        {
            get => dciLabel;
            set => SetProperty(ref dciLabel, value, nameof(DciLabel));
        }

        private string equivalentsKind = "DCI";
        /// <summary>Rattachement des équivalents : DCI (même molécule, par code), Catégorie
        /// ou Formule (forme, à défaut de la DCI) — badge explicatif dans l'encart.</summary>
        [NotMapped]
        public string EquivalentsKind
        {
            get => equivalentsKind;
            set
            {
                if (SetProperty(ref equivalentsKind, value, nameof(EquivalentsKind)))
                    RaisePropertyChanged(nameof(EquivalentsKindShort));
            }
        }

        [NotMapped]
        public string EquivalentsKindShort =>
            string.Equals(equivalentsKind, "Catégorie", StringComparison.OrdinalIgnoreCase) ? "CAT."
            : string.Equals(equivalentsKind, "Formule", StringComparison.OrdinalIgnoreCase) ? "FORM."
            : "DCI";

        private decimal rotationDci;
        /// <summary>Rotation CUMULÉE de la molécule (tous les porteurs du code), en unités/jour.</summary>
        [NotMapped]
        public decimal RotationDci
        {
            get => rotationDci;
            set
            {
                if (SetProperty(ref rotationDci, value, nameof(RotationDci)))
                {
                    RaisePropertyChanged(nameof(RotationDciMensuelle));
                    RaisePropertyChanged(nameof(RotationDciHebdo));
                }
            }
        }
        [NotMapped]
        public decimal RotationDciMensuelle => rotationDci * 30;
        [NotMapped]
        public decimal RotationDciHebdo => rotationDci * 7;

        private decimal qteStockDci;
        [NotMapped]
        public decimal QteStockDci
        {
            get => qteStockDci;
            set => SetProperty(ref qteStockDci, value, nameof(QteStockDci));
        }

        private string princepsLabel;
        /// <summary>Princeps du groupe générique : autre levier,
        /// à condition que le médecin l'accepte.</summary>
        [NotMapped]
        public string PrincepsLabel
        {
            get => princepsLabel;
            set { if (SetProperty(ref princepsLabel, value, nameof(PrincepsLabel))) RaisePropertyChanged(nameof(HasPrinceps)); }
        }

        [NotMapped]
        public bool HasPrinceps => !string.IsNullOrWhiteSpace(princepsLabel);

        [NotMapped]
        public bool HasEquivalents => equivalents != null && equivalents.Count > 0;

        private List<GrandConsommateurEntry> grandsConsommateurs = new();
        /// <summary>Grands consommateurs de n'importe quel équivalent au catalogue.</summary>
        [NotMapped]
        public List<GrandConsommateurEntry> GrandsConsommateurs
        {
            get => grandsConsommateurs;
            set { if (SetProperty(ref grandsConsommateurs, value, nameof(GrandsConsommateurs))) RaisePropertyChanged(nameof(HasGrandsConsommateurs)); }
        }

        [NotMapped]
        public bool HasGrandsConsommateurs => grandsConsommateurs != null && grandsConsommateurs.Count > 0;

        private int nbEquivalents;
        /// <summary>Équivalents actifs au catalogue — y compris hors du tarif fournisseur.</summary>
        [NotMapped]
        public int NbEquivalents
        {
            get => nbEquivalents;
            set
            {
                if (SetProperty(ref nbEquivalents, value, nameof(NbEquivalents)))
                {
                    RaisePropertyChanged(nameof(NbEquivalentsMasques));
                    RaisePropertyChanged(nameof(HasMasques));
                }
            }
        }

        private int nbEquivalentsEnStock;
        /// <summary>Équivalents actifs EN STOCK (toutes origines, achetables ou non) — le stock d'équivalents
        /// est toujours bon à prendre, indépendamment de l'ouverture d'achat du fournisseur.</summary>
        [NotMapped]
        public int NbEquivalentsEnStock
        {
            get => nbEquivalentsEnStock;
            set => SetProperty(ref nbEquivalentsEnStock, value, nameof(NbEquivalentsEnStock));
        }

        /// Équivalents au catalogue non listés ci-dessus (hors du tarif du grossiste).
        [NotMapped]
        public int NbEquivalentsMasques => Math.Max(0, nbEquivalents - (equivalents?.Count ?? 0));

        [NotMapped]
        public bool HasMasques => NbEquivalentsMasques > 0;

        [NotMapped]
        public Guid? SuggestionId { get; set; }
        [NotMapped]
        public bool RuptureRecenteAvantBon { get; set; }
        [NotMapped]
        public int VenteRol { get; set; }
        [NotMapped]
        public string Methode { get; set; }

        #endregion Aperçu du calcul

        /// <summary>
        /// Every derived property that depends on QteCommandee, PrixAchat, QteStock, Velocite or
        /// JoursDeCouverture is refreshed here, whatever path set the value. This covers
        /// RecalculerNet writing PrixAchat. A new dependent property must be added here, or the
        /// view keeps its old value.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "QteCommandee" || args.PropertyName == "PrixAchat")
            {
                RaisePropertyChanged(nameof(MontantLigne));
                RaisePropertyChanged(nameof(ChiffresCles));
            }
            if (args.PropertyName == "PrixAchat")
                RaiseMarge();
            if (args.PropertyName == "QteCommandee" || args.PropertyName == "QteStock" || args.PropertyName == "Velocite")
                RaiseRisque();
            if (args.PropertyName == "QteStock" || args.PropertyName == "Velocite" || args.PropertyName == "JoursDeCouverture")
            {
                RaisePropertyChanged(nameof(NiveauUrgence));
                RaisePropertyChanged(nameof(NiveauRotation));
            }
            base.OnPropertyChanged(args);
        }
    }
}
