/*
 * Records one cash-register movement within a session, with Montant and MontantTPE amounts, its
 * type and reason, an optional note, and optional links to a client, a Sortie, a client purchase
 * entry and the employee. A reversal is another row whose OperationAnnuleeId points to the
 * original, and the original holds its reversals in Annulations. EstAnnulable reads both sides:
 * with OperationAnnuleeId null, no loaded Annulations, Montant 0 and MontantTPE 1500 it is true;
 * once a reverse is loaded into Annulations it becomes false. Stored properties notify through
 * SetProperty, except Date and Annulations.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models
{
    /// <summary>
    /// Opération de caisse.
    /// L'employé est référencé par EmployeSetId (FK) + EmployeSet (nav property).
    /// </summary>
    public class OperationCaisseSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable
    {
        /// <summary>
        /// Each field backs the property of the same name; the foreign keys and their navigations
        /// are separate fields, and this class itself does not keep a key and its navigation in
        /// step.
        /// </summary>
        private int id;
        /// <summary>FK - employé référencé.</summary>
        private int? employeSetId;
        /// <summary>Navigation - lazy-load via proxies (UseLazyLoadingProxies sur le DbContext).</summary>
        private EmployeSet? employeSet;
        /// <summary>
        /// The two amounts are tracked separately, and an operation with both at zero is never
        /// reported as annulable by EstAnnulable.
        /// </summary>
        private decimal montant;
        private decimal montantTPE;
        private TypeOperationCaisse typeOperationCaisse;
        private MotifOperationCaisse motifOperationCaisse;
        private string? observation;
        /// <summary>
        /// SessionSetId is a non-nullable int, so each operation belongs to a session, whereas the
        /// client, sortie, purchase entry, employee and cancelled-operation keys are nullable and
        /// may be absent.
        /// </summary>
        private int sessionSetId;
        private int? clientSetId;
        private int? sortieId;
        private int? entreesAchatClientSetId;
        private BrinoVan.DomainModels.Models.EntreesAchatClientSet? entreesAchatClientSet;
        private SortieBase? sortie;
        private ClientSet? clientSet;
        private SessionSet? sessionSet;
        /// <summary>
        /// A non-null value here marks this row as a reverse, which alone makes EstAnnulable false
        /// for it, whatever the amounts.
        /// </summary>
        private int? operationAnnuleeId;
        private OperationCaisseSet? operationAnnulee;

        public int Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        public int? EmployeSetId
        {
            get => employeSetId;
            set => SetProperty(ref employeSetId, value);
        }

        public virtual EmployeSet EmployeSet
        {
            get => employeSet;
            set => SetProperty(ref employeSet, value);
        }

        public decimal Montant
        {
            get => montant;
            set => SetProperty(ref montant, value);
        }

        public decimal MontantTPE
        {
            get => montantTPE;
            set => SetProperty(ref montantTPE, value);
        }

        public TypeOperationCaisse TypeOperationCaisse
        {
            get => typeOperationCaisse;
            set => SetProperty(ref typeOperationCaisse, value);
        }

        public MotifOperationCaisse MotifOperationCaisse
        {
            get => motifOperationCaisse;
            set => SetProperty(ref motifOperationCaisse, value);
        }

        public string? Observation
        {
            get => observation;
            set => SetProperty(ref observation, value);
        }

        public int SessionSetId
        {
            get => sessionSetId;
            set => SetProperty(ref sessionSetId, value);
        }

        public int? ClientSetId
        {
            get => clientSetId;
            set => SetProperty(ref clientSetId, value);
        }

        public int? SortieId
        {
            get => sortieId;
            set => SetProperty(ref sortieId, value);
        }

        public int? EntreesAchatClientSetId
        {
            get => entreesAchatClientSetId;
            set => SetProperty(ref entreesAchatClientSetId, value);
        }

        public BrinoVan.DomainModels.Models.EntreesAchatClientSet? EntreesAchatClientSet
        {
            get => entreesAchatClientSet;
            set => SetProperty(ref entreesAchatClientSet, value);
        }

        public virtual SortieBase? Sortie
        {
            get => sortie;
            set => SetProperty(ref sortie, value);
        }

        public virtual ClientSet? ClientSet
        {
            get => clientSet;
            set => SetProperty(ref clientSet, value);
        }

        public virtual SessionSet? SessionSet
        {
            get => sessionSet;
            set => SetProperty(ref sessionSet, value);
        }

        /// <summary>
        /// Date is a plain auto-property, so changing it raises no PropertyChanged and bound views
        /// are not refreshed by it.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Opération annulée par cette opération inverse.
        /// Null pour une opération normale.
        /// </summary>
        public int? OperationAnnuleeId
        {
            get => operationAnnuleeId;
            set => SetProperty(ref operationAnnuleeId, value);
        }

        /// <summary>
        /// Opération d'origine dont celle-ci est l'inverse. Navigation lazy (proxies).
        /// </summary>
        public virtual OperationCaisseSet? OperationAnnulee
        {
            get => operationAnnulee;
            set => SetProperty(ref operationAnnulee, value);
        }

        /// <summary>
        /// Opérations qui annulent celle-ci (normalement 0 ou 1). Navigation lazy (proxies).
        /// </summary>
        public virtual ICollection<OperationCaisseSet> Annulations { get; set; } = new List<OperationCaisseSet>();

        /// <summary>Ni annulation ni déjà annulée (d'après les annulations chargées), montant non nul : le journal propose « Annuler ».</summary>
        public bool EstAnnulable => OperationAnnuleeId == null && Annulations.Count == 0 && (Montant != 0 || MontantTPE != 0);
    }
}
