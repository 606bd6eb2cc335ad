using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Store-wide settings bound to the settings screen; every setter goes through SetProperty so
    /// bound views refresh only when a value actually changes.
    /// </summary>
    public class ParametreSet : BindableBase, IPKable<int>
    {
        public int Id { get; set; }

        /// <summary>
        /// Stored as a fraction, not a percentage: 0.19 means 19 %, so a 1,000 ex-tax price carries
        /// 190 of tax.
        /// </summary>
        private decimal _tauxTvaParapharmacie = 0.19m;
        public decimal TauxTvaParapharmacie
        {
            get => _tauxTvaParapharmacie;
            set => SetProperty(ref _tauxTvaParapharmacie, value);
        }

        /// <summary>
        /// Left at 0 by default, so medicines carry no tax until a rate is entered.
        /// </summary>
        private decimal _tauxTvaMedicament;
        public decimal TauxTvaMedicament
        {
            get => _tauxTvaMedicament;
            set => SetProperty(ref _tauxTvaMedicament, value);
        }

        /// <summary>
        /// Stamp duty bands: amounts up to TimbreSeuil1 use TimbreTaux1, up to TimbreSeuil2 use
        /// TimbreTaux2, and above use TimbreTaux3. TimbreSeuil1 must stay below TimbreSeuil2 or the
        /// middle band vanishes.
        /// </summary>
        private decimal _timbreSeuil1 = 30_000m;
        public decimal TimbreSeuil1
        {
            get => _timbreSeuil1;
            set => SetProperty(ref _timbreSeuil1, value);
        }

        /// <summary>
        /// Rates here are written as percentages (1.0 = 1 %), unlike the tax rates above, which are
        /// fractions.
        /// </summary>
        private decimal _timbreTaux1 = 1.0m;
        public decimal TimbreTaux1
        {
            get => _timbreTaux1;
            set => SetProperty(ref _timbreTaux1, value);
        }

        private decimal _timbreSeuil2 = 100_000m;
        public decimal TimbreSeuil2
        {
            get => _timbreSeuil2;
            set => SetProperty(ref _timbreSeuil2, value);
        }

        private decimal _timbreTaux2 = 1.5m;
        public decimal TimbreTaux2
        {
            get => _timbreTaux2;
            set => SetProperty(ref _timbreTaux2, value);
        }

        /// <summary>
        /// No third threshold exists; this rate applies to everything above TimbreSeuil2.
        /// </summary>
        private decimal _timbreTaux3 = 2.0m;
        public decimal TimbreTaux3
        {
            get => _timbreTaux3;
            set => SetProperty(ref _timbreTaux3, value);
        }

        /// <summary>
        /// Fraction, not percentage: 0.70 with a purchase price of 100 gives a cut-off of 70.
        /// </summary>
        private decimal _margeFaibleRatio = 0.70m;
        /// <summary>Fraction du prix d'achat en dessous de laquelle la marge est jugée très faible.</summary>
        public decimal MargeFaibleRatio
        {
            get => _margeFaibleRatio;
            set => SetProperty(ref _margeFaibleRatio, value);
        }

        private int _delaiLivraisonJours = 1;
        /// <summary>Nombre de jours estimé entre commande et réception fournisseur.</summary>
        public int DelaiLivraisonJours
        {
            get => _delaiLivraisonJours;
            set => SetProperty(ref _delaiLivraisonJours, value);
        }

        private int _stockSecuriteJours = 2;
        /// <summary>Nombre de jours de couverture visée en deçà desquels le réapprovisionnement est déclenché.</summary>
        public int StockSecuriteJours
        {
            get => _stockSecuriteJours;
            set => SetProperty(ref _stockSecuriteJours, value);
        }

        /// <summary>
        /// 1.0 is the neutral default.
        /// </summary>
        private decimal _facteurSaisonnier = 1.0m;
        /// <summary>Amplitude de l'effet saisonnier appliqué à la projection de demande.</summary>
        public decimal FacteurSaisonnier
        {
            get => _facteurSaisonnier;
            set => SetProperty(ref _facteurSaisonnier, value);
        }

        /// <summary>
        /// Example: 20,000 expected in cash gives a tolerance of 100, so a shortfall of 120 is
        /// flagged.
        /// </summary>
        private decimal _toleranceEcartCaisse = 0.005m;
        /// <summary>Fraction de l'espèces attendue au-delà de laquelle un écart de clôture de caisse est signalé (0,005 = 0,5 %).</summary>
        public decimal ToleranceEcartCaisse
        {
            get => _toleranceEcartCaisse;
            set => SetProperty(ref _toleranceEcartCaisse, value);
        }

        private bool _autoriserModificationQteSortie = true;
        /// <summary>Autorise la modification manuelle de la colonne Qté en sortie.</summary>
        public bool AutoriserModificationQteSortie
        {
            get => _autoriserModificationQteSortie;
            set => SetProperty(ref _autoriserModificationQteSortie, value);
        }

        /// <summary>
        /// Only meaningful while AutoriserModificationQteSortie is true; otherwise the stored mode
        /// is ignored.
        /// </summary>
        private ModeQteManuelleSortie _modeQteManuelleSortie;
        /// <summary>Ce que la colonne Qté représente lorsque la modification manuelle est autorisée.</summary>
        public ModeQteManuelleSortie ModeQteManuelleSortie
        {
            get => _modeQteManuelleSortie;
            set => SetProperty(ref _modeQteManuelleSortie, value);
        }

        private bool _afficherFenetreMonnaie = true;
        /// <summary>Affiche la fenêtre « Monnaie » (billets/pièces) lors de l'encaissement espèces.</summary>
        public bool AfficherFenetreMonnaie
        {
            get => _afficherFenetreMonnaie;
            set => SetProperty(ref _afficherFenetreMonnaie, value);
        }

        private bool _afficherBoutonTpe = true;
        /// <summary>Affiche le bouton d'encaissement par TPE.</summary>
        public bool AfficherBoutonTpe
        {
            get => _afficherBoutonTpe;
            set => SetProperty(ref _afficherBoutonTpe, value);
        }

        private bool _afficherInteractionsDci = true;
        /// <summary>Affiche les interactions médicamenteuses.</summary>
        public bool AfficherInteractionsDci
        {
            get => _afficherInteractionsDci;
            set => SetProperty(ref _afficherInteractionsDci, value);
        }

        private bool _suggererMeilleursLotsChifa;
        /// <summary>
        /// Vision Achats Chifa — signale la meilleure offre CNAS disponible selon l'historique de vente.
        /// </summary>
        public bool SuggererMeilleursLotsChifa
        {
            get => _suggererMeilleursLotsChifa;
            set => SetProperty(ref _suggererMeilleursLotsChifa, value);
        }

        private bool _suggererMajorationMaximaleChifa;
        /// <summary>
        /// Vision Achats Chifa — signale la plus haute majoration Chifa disponible selon l'historique
        /// de vente (meilleure marge CNAS). Désactivé par défaut.
        /// </summary>
        public bool SuggererMajorationMaximaleChifa
        {
            get => _suggererMajorationMaximaleChifa;
            set => SetProperty(ref _suggererMajorationMaximaleChifa, value);
        }

        private bool _afficherTueursMajorationChifa;
        /// <summary>
        /// Vision Achats Chifa — affiche le tueur de majoration du produit (distributeur qui vend moins cher).
        /// </summary>
        public bool AfficherTueursMajorationChifa
        {
            get => _afficherTueursMajorationChifa;
            set => SetProperty(ref _afficherTueursMajorationChifa, value);
        }

        private bool _signalerBlSansFacture;
        /// <summary>Signale les bons de livraison reçus qui n'ont toujours pas de facture fournisseur associée.</summary>
        public bool SignalerBlSansFacture
        {
            get => _signalerBlSansFacture;
            set => SetProperty(ref _signalerBlSansFacture, value);
        }

        private int _seuilProchePeremptionJours = 90;
        /// <summary>Délai (en jours) sous lequel un lot est signalé comme « péremption proche ».</summary>
        public int SeuilProchePeremptionJours
        {
            get => _seuilProchePeremptionJours;
            set => SetProperty(ref _seuilProchePeremptionJours, value);
        }

        private bool _demanderPinActionsCritiques = true;
        /// <summary>Demande l'approbation (PIN) pour les actions critiques.</summary>
        public bool DemanderPinActionsCritiques
        {
            get => _demanderPinActionsCritiques;
            set => SetProperty(ref _demanderPinActionsCritiques, value);
        }

        private bool _ouvrirTiroirCaisseSansPin;
        /// <summary>
        /// Autorise l'ouverture du tiroir-caisse sans PIN. Désactivé par défaut.
        /// </summary>
        public bool OuvrirTiroirCaisseSansPin
        {
            get => _ouvrirTiroirCaisseSansPin;
            set => SetProperty(ref _ouvrirTiroirCaisseSansPin, value);
        }

        private bool _exigerMotifOuvertureTiroir;
        /// <summary>
        /// Exige qu'un motif soit saisi avant chaque ouverture du tiroir-caisse.
        /// </summary>
        public bool ExigerMotifOuvertureTiroir
        {
            get => _exigerMotifOuvertureTiroir;
            set => SetProperty(ref _exigerMotifOuvertureTiroir, value);
        }

        /// <summary>
        /// 0 turns the lock off, so any check must treat 0 as "never" rather than "lock
        /// immediately".
        /// </summary>
        private int _verrouillageInactiviteMinutes;
        /// <summary>
        /// Verrouillage d'écran automatique après N minutes d'inactivité (0 = désactivé).
        /// </summary>
        public int VerrouillageInactiviteMinutes
        {
            get => _verrouillageInactiviteMinutes;
            set => SetProperty(ref _verrouillageInactiviteMinutes, value);
        }

        /// <summary>
        /// Null and empty both mean no personal copy.
        /// </summary>
        private string? _telegramChatIdPharmacien;
        /// <summary>Identifiant Telegram personnel du pharmacien, pour recevoir les statistiques quotidiennes. Vide = pas de copie personnelle.</summary>
        public string? TelegramChatIdPharmacien
        {
            get => _telegramChatIdPharmacien;
            set => SetProperty(ref _telegramChatIdPharmacien, value);
        }

        private ModeleEtiquette _modeleEtiquette;
        /// <summary>Modèle d'étiquette : standard ou alternatif.</summary>
        public ModeleEtiquette ModeleEtiquette
        {
            get => _modeleEtiquette;
            set => SetProperty(ref _modeleEtiquette, value);
        }

        private bool _alignerNomEtiquetteGauche;
        /// <summary>
        /// Étiquette — aligne à gauche le nom de l'officine. Désactivé par défaut.
        /// </summary>
        public bool AlignerNomEtiquetteGauche
        {
            get => _alignerNomEtiquetteGauche;
            set => SetProperty(ref _alignerNomEtiquetteGauche, value);
        }

        private bool _masquerNomOfficineEtiquette;
        /// <summary>
        /// Masque la ligne du nom de l'officine sur l'étiquette.
        /// </summary>
        public bool MasquerNomOfficineEtiquette
        {
            get => _masquerNomOfficineEtiquette;
            set => SetProperty(ref _masquerNomOfficineEtiquette, value);
        }

        /// <summary>
        /// Flags enum stored as one column; the bool Etiquette* properties below are views onto its
        /// bits.
        /// </summary>
        private ChampsEtiquette _champsEtiquette;
        /// <summary>
        /// Champs imprimés sur l'étiquette (voir <see cref="ChampsEtiquette"/>).
        /// </summary>
        public ChampsEtiquette ChampsEtiquette
        {
            get => _champsEtiquette;
            set
            {
                // SetProperty only returns true when the value changes. Each checkbox property is
                // re-announced so that every box bound to a bit refreshes, not only the one that
                // was clicked.
                if (SetProperty(ref _champsEtiquette, value))
                {
                    foreach (var propriete in CasesEtiquette)
                        RaisePropertyChanged(propriete);
                }
            }
        }

        /// <summary>
        /// True if any bit of the given flag is set.
        /// </summary>
        private bool Champ(ChampsEtiquette champ) => (_champsEtiquette & champ) != 0;

        /// <summary>
        /// Sets or clears only this bit and goes through the ChampsEtiquette setter, so change
        /// notifications for the whole group are still raised.
        /// </summary>
        private void Champ(ChampsEtiquette champ, bool actif)
            => ChampsEtiquette = actif ? _champsEtiquette | champ : _champsEtiquette & ~champ;

        /// <summary>
        /// Not mapped: these are derived from ChampsEtiquette, and only the flags column is
        /// persisted.
        /// </summary>
        [NotMapped]
        public bool EtiquetteEmploye
        {
            get => Champ(ChampsEtiquette.Employe);
            set => Champ(ChampsEtiquette.Employe, value);
        }

        [NotMapped]
        public bool EtiquetteRangLot
        {
            get => Champ(ChampsEtiquette.RangLot);
            set => Champ(ChampsEtiquette.RangLot, value);
        }

        [NotMapped]
        public bool EtiquetteTypePiece
        {
            get => Champ(ChampsEtiquette.TypePiece);
            set => Champ(ChampsEtiquette.TypePiece, value);
        }

        [NotMapped]
        public bool EtiquetteNumeroPiece
        {
            get => Champ(ChampsEtiquette.NumeroPiece);
            set => Champ(ChampsEtiquette.NumeroPiece, value);
        }

        [NotMapped]
        public bool EtiquetteDatePiece
        {
            get => Champ(ChampsEtiquette.DatePiece);
            set => Champ(ChampsEtiquette.DatePiece, value);
        }

        [NotMapped]
        public bool EtiquetteFournisseur
        {
            get => Champ(ChampsEtiquette.Fournisseur);
            set => Champ(ChampsEtiquette.Fournisseur, value);
        }

        [NotMapped]
        public bool EtiquetteNumeroLot
        {
            get => Champ(ChampsEtiquette.NumeroLot);
            set => Champ(ChampsEtiquette.NumeroLot, value);
        }

        [NotMapped]
        public bool EtiquettePeremptionComplete
        {
            get => Champ(ChampsEtiquette.PeremptionComplete);
            set => Champ(ChampsEtiquette.PeremptionComplete, value);
        }

        [NotMapped]
        public bool EtiquetteNomSurUneLigne
        {
            get => Champ(ChampsEtiquette.NomSurUneLigne);
            set => Champ(ChampsEtiquette.NomSurUneLigne, value);
        }

        /// <summary>Liste des propriétés bool des cases à cocher des champs imprimables.</summary>
        private static readonly string[] CasesEtiquette =
        {
            nameof(EtiquetteEmploye), nameof(EtiquetteRangLot), nameof(EtiquetteTypePiece),
            nameof(EtiquetteNumeroPiece), nameof(EtiquetteDatePiece), nameof(EtiquetteFournisseur),
            nameof(EtiquetteNumeroLot), nameof(EtiquettePeremptionComplete), nameof(EtiquetteNomSurUneLigne),
        };

        /// <summary>
        /// Left at 0 by default, so the caller decides what a zero page size means.
        /// </summary>
        private int _taillePageJournaux;
        /// <summary>
        /// Taille de page par défaut (lignes affichées par page) des journaux jour
        /// et des états de caisse.
        /// </summary>
        public int TaillePageJournaux
        {
            get => _taillePageJournaux;
            set => SetProperty(ref _taillePageJournaux, value);
        }

        /// <summary>
        /// Example: with 30, a care date more than 30 days from the dispensing date is outside the
        /// allowed window.
        /// </summary>
        private int _delaiMaxDateSoinsJours = 30;
        /// <summary>
        /// Délai maximal (en jours) entre la date de délivrance et la date de soins
        /// saisie pour une prestation/ordonnance.
        /// </summary>
        public int DelaiMaxDateSoinsJours
        {
            get => _delaiMaxDateSoinsJours;
            set => SetProperty(ref _delaiMaxDateSoinsJours, value);
        }
    }
}
