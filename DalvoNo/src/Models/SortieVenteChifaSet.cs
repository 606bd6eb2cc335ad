/*
 * Models a sale with insurer-covered lines: invoice and signature data, instance and rejection
 * flags, and totals derived from its LigneSortieChifaSet lines. RecalculerAggregatsLignes computes
 * the caisse share per group of identical products, then derives the insured, net, pharmacy and
 * non-reimbursed totals and the Type 2 eligibility. TypeCodeMajoration and LibelleMajoration are
 * read-only values computed from the stored amounts. OnPropertyChanged sends each change to one
 * static updater and raises the notifications for those computed values.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace DalvoNo.Models {
    /// <summary>
    /// The base class is closed over LigneSortieChifaSet, so the typed Lignes view casts each line
    /// to that type.
    /// </summary>
    public class SortieVenteChifaSet : SortieVenteSet<LigneSortieChifaSet> {
        private string _numeroFacture;
        private DateTime? _dateSignature;
        private decimal _totalTrAssure;
        private decimal _totalOfficine;
        private decimal _totalNonRembourse;
        private decimal taux;
        private bool isInstance;
        private bool isInstanceReglee;
        private int? reliquatDeSortieId;
        private bool isDepannage;
        private bool isManqueCachetHopital;
        private bool isManqueCachetMedecin;
        private bool hasRature;
        private bool isControleMedical;
        private DateTime? _datePrevueSignature;
        private DateTime? _dateEcheance;
        private string _motifsInstance;
        private bool isRejected;
        private string _motifRejet;
        private bool isRejectionFixed;
        private decimal _sommePartCaisseLignes;
        private decimal _sommeMajSubLignes;
        private decimal _sommeMajLocalLignes;
        private bool _estEligibleType2;
        private decimal _montantPotentielType2;
        private decimal _montantMajorationFacture;
        private decimal _sommePartCaisseMedicaments;
        private decimal _totalGlobalPharmacien;

        public string NumeroFacture {
            get => _numeroFacture;
            set => SetProperty(ref _numeroFacture, value);
        }
        public DateTime? DateSignature {
            get => _dateSignature;
            set => SetProperty(ref _dateSignature, value);
        }
        public decimal TotalTrAssure {
            get => _totalTrAssure;
            set => SetProperty(ref _totalTrAssure, value);
        }        
        public decimal TotalOfficine {
            get => _totalOfficine;
            set => SetProperty(ref _totalOfficine, value);
        }
        public decimal TotalNonRembourse {
            get => _totalNonRembourse;
            set => SetProperty(ref _totalNonRembourse, value);
        }
        /// <summary>
        /// Excluded from the database mapping, so the rate lives only in memory.
        /// </summary>
        [NotMapped]
        public decimal Taux {
            get => taux;
            set => SetProperty(ref taux, value);
        }
        public bool IsInstance {
            get => isInstance;
            set => SetProperty(ref isInstance, value);
        }
        public bool IsInstanceReglee {
            get => isInstanceReglee;
            set => SetProperty(ref isInstanceReglee, value);
        }
        public int? ReliquatDeSortieId {
            get => reliquatDeSortieId;
            set => SetProperty(ref reliquatDeSortieId, value);
        }
        [SearchUI("Dépannage")]
        public bool IsDepannage {
            get => isDepannage;
            set => SetProperty(ref isDepannage, value);
        }
        [SearchUI("Cachet hôpital")]
        public bool IsManqueCachetHopital {
            get => isManqueCachetHopital;
            set => SetProperty(ref isManqueCachetHopital, value);
        }
        [SearchUI("Cachet médecin")]
        public bool IsManqueCachetMedecin {
            get => isManqueCachetMedecin;
            set => SetProperty(ref isManqueCachetMedecin, value);
        }
        [SearchUI("Rature")]
        public bool HasRature {
            get => hasRature;
            set => SetProperty(ref hasRature, value);
        }
        
        [SearchUI("Contrôle médical")]
        public bool IsControleMedical {
            get => isControleMedical;
            set => SetProperty(ref isControleMedical, value);
        }
        public DateTime? DatePrevueSignature {
            get => _datePrevueSignature;
            set => SetProperty(ref _datePrevueSignature, value);
        }
        public DateTime? DateEcheance {
            get => _dateEcheance;
            set => SetProperty(ref _dateEcheance, value);
        }
        [SearchUI("Motif instance")]
        public string MotifsInstance {
            get => _motifsInstance;
            set => SetProperty(ref _motifsInstance, value);
        }
        public bool IsRejected {
            get => isRejected;
            set => SetProperty(ref isRejected, value);
        }
        public string MotifRejet {
            get => _motifRejet;
            set => SetProperty(ref _motifRejet, value);
        }
        public bool IsRejectionFixed {
            get => isRejectionFixed;
            set => SetProperty(ref isRejectionFixed, value);
        }

        /// <summary>Rejetée tant qu'une de ses lignes l'est.</summary>
        public void AppliquerAnomalies() => IsRejected = LigneSortieSets.OfType<LigneSortieChifaSet>().Any(l => l.IsRejected);

        /// <summary>
        /// Computed from TotalSortie: -120.00 gives true, 0 gives false. It has no setter, so
        /// OnPropertyChanged raises its notification.
        /// </summary>
        [NotMapped]
        public bool IsRetour => TotalSortie < 0.0m;

        /// <summary>
        /// Only the four line properties that feed the aggregates trigger a recalculation; other
        /// line edits are ignored.
        /// </summary>
        private void OnLinePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName is
                nameof(LigneSortieChifaSet.MontantPS) or
                nameof(LigneSortieChifaSet.MajSub) or
                nameof(LigneSortieChifaSet.MajLocal) or
                nameof(LigneSortieChifaSet.IsInfTR)) {
                RecalculerAggregatsLignes(null);
            }
        }

        /// <summary>
        /// The order of the steps matters: TotalTrAssure needs TotalSortie and
        /// SommePartCaisseLignes, and TotalNet and TotalOfficine both need TotalTrAssure.
        /// </summary>
        public void RecalculerAggregatsLignes(ICollection<LigneSortieChifaSet> lignes)
        {
            // Keeps reimbursed lines, groups them by CodeCNAS and PrixVente, and rounds each group
            // to 2 decimals before summing. Example: two lines with base 10.005 and rate 0.8 give
            // 20.01 × 0.8 = 16.008, which rounds to 16.01. Rounding per line would give 8.00 +
            // 8.00 = 16.00.
            decimal PartCaisseGroupee(IEnumerable<LigneSortieChifaSet> source)
            {
                return source
                    .Where(l => l.IsRembourse)
                    .GroupBy(l => new { l.CodeCNAS, l.PrixVente })
                    .Sum(g =>
                    {
                        decimal totalBase = g.Sum(l => l.BaseRemboursement);
                        // The whole group uses the rate of its first line, even if other lines in
                        // the group carry another rate.
                        decimal taux = g.First().Taux;
                        return Math.Round(totalBase * taux, 2);
                    });
            }

            SommePartCaisseLignes = PartCaisseGroupee(lignes);

            // Same grouped calculation as above, limited to lines flagged IsMedic.
            SommePartCaisseMedicaments = PartCaisseGroupee(
                lignes.Where(l => l.IsMedic));

            TotalSortie = lignes.Sum(l => l.TotalVente);
            // Example: TotalSortie 1000.00 and caisse share 800.00 give 200.00 paid by the
            // insured, and TotalNet is 200.00 minus TotalRemise.
            TotalTrAssure = TotalSortie - SommePartCaisseLignes;
            TotalNet = TotalTrAssure - TotalRemise;
            TotalNonRembourse = lignes.Sum(l => l.TotalNonRembourse);
            // Example: with PrixVente × Qte summing to 1000.00 and TotalTrAssure at 200.00,
            // TotalOfficine is 800.00.
            TotalOfficine = lignes.Sum(l => l.PrixVente * l.Qte) - TotalTrAssure;
            SommeMajSubLignes = lignes.Sum(l => l.MajSub);
            SommeMajLocalLignes = lignes.Sum(l => l.MajLocal);

            var rembourses = lignes.Where(l => l.IsRembourse).ToList();
            // The Count check is needed because All on an empty list returns true. A sale with no
            // reimbursed line is therefore not eligible.
            EstEligibleType2 = rembourses.Count != 0 && rembourses.All(l => l.IsInfTR);
        }

        public decimal SommePartCaisseLignes {
            get => _sommePartCaisseLignes;
            set => SetProperty(ref _sommePartCaisseLignes, value);
        }
        public decimal SommeMajSubLignes {
            get => _sommeMajSubLignes;
            set => SetProperty(ref _sommeMajSubLignes, value);
        }
        public decimal SommeMajLocalLignes {
            get => _sommeMajLocalLignes;
            set => SetProperty(ref _sommeMajLocalLignes, value);
        }
        public bool EstEligibleType2 {
            get => _estEligibleType2;
            set => SetProperty(ref _estEligibleType2, value);
        }
        public decimal MontantPotentielType2 {
            get => _montantPotentielType2;
            set => SetProperty(ref _montantPotentielType2, value);
        }
        public decimal MontantMajorationFacture {
            get => _montantMajorationFacture;
            set => SetProperty(ref _montantMajorationFacture, value);
        }
        public decimal SommePartCaisseMedicaments {
            get => _sommePartCaisseMedicaments;
            set => SetProperty(ref _sommePartCaisseMedicaments, value);
        }

        /// <summary>
        /// Maps the computed code to a label. Code 0, or any value outside 1 to 3, gives the
        /// FAE-only label.
        /// </summary>
        public string LibelleMajoration {
            get {
                return TypeCodeMajoration switch {
                    1 => $"Substitution (Type 1)",
                    2 => $"Pourcentage TR (Type 2)",
                    3 => $"Produit Local (Type 3)",
                    _ => "FAE Uniquement"
                };
            }
        }
        /// <summary>
        /// Each new instance starts at 5.00 until the value is set.
        /// </summary>
        private decimal _montantFAE = 5.00m;
        public decimal MontantFAE {
            get => _montantFAE;
            set => SetProperty(ref _montantFAE, value);
        }
        public decimal TotalGlobalPharmacien {
            get => _totalGlobalPharmacien;
            set => SetProperty(ref _totalGlobalPharmacien, value);
        }

        /// <summary>
        /// Compares the majoration, rounded to 2 decimals, with Type 2, then Type 3, then Type 1,
        /// and the first match wins. Example: a majoration of 12.50, a Type 2 potential of 10.00
        /// and a local sum of 12.50 give 3. A zero or negative amount, or no match, gives 0.
        /// </summary>
        public int TypeCodeMajoration {
            get {
                var montant = Math.Round(MontantMajorationFacture, 2);
                if (montant <= 0) return 0;
                if (montant == Math.Round(MontantPotentielType2, 2)) return 2;
                if (montant == Math.Round(SommeMajLocalLignes, 2)) return 3;
                if (montant == Math.Round(SommeMajSubLignes, 2)) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Static, so every instance shares one updater.
        /// </summary>
        private static readonly SortieVenteChifaSetUpdater _updater = new SortieVenteChifaSetUpdater();

        /// <summary>
        /// The base notification runs first. The updater then sees every property name, and the
        /// computed properties get their own notifications because they have no setters.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args) {
            base.OnPropertyChanged(args);
            _updater.Update(this, args.PropertyName!);
            if (args.PropertyName == nameof(MontantMajorationFacture)) {
                RaisePropertyChanged(nameof(TypeCodeMajoration));
                RaisePropertyChanged(nameof(LibelleMajoration));
            }
            if (args.PropertyName == nameof(TotalSortie)) {
                RaisePropertyChanged(nameof(IsRetour));
            }
        }

        private ICollection<ProduitsManquantsSet> produitsManquants;
        public virtual ICollection<ProduitsManquantsSet> ProduitsManquants {
            get => produitsManquants;
            set => SetProperty(ref produitsManquants, value);
        }
    }
}
