/*
 * Logs a cash-drawer opening made outside a sale, tied to a session, with a motif, an optional
 * employee, and the creation and modification audit fields. Stored properties notify through
 * SetProperty, while the audit properties do not.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System;

namespace DalvoNo.Models
{
    /// <summary>
    /// Trace d'ouverture du tiroir-caisse hors vente/ajustement. Chaque ouverture enregistre
    /// un motif. Audit + employé traçables.
    /// </summary>
    public class OuvertureTiroirCaisseSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable, IAuditable
    {
        /// <summary>
        /// The reference fields have no initial value, so Motif and both navigations are null on a
        /// new instance until assigned or loaded.
        /// </summary>
        private int _id;
        private int _sessionSetId;
        private SessionSet _sessionSet;
        private string _motif;
        private int? _employeSetId;
        private EmployeSet _employeSet;

        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public int SessionSetId
        {
            get => _sessionSetId;
            set => SetProperty(ref _sessionSetId, value);
        }

        public virtual SessionSet SessionSet
        {
            get => _sessionSet;
            set => SetProperty(ref _sessionSet, value);
        }

        /// <summary>
        /// Motif de l'ouverture.
        /// </summary>
        public string Motif
        {
            get => _motif;
            set => SetProperty(ref _motif, value);
        }

        public int? EmployeSetId
        {
            get => _employeSetId;
            set => SetProperty(ref _employeSetId, value);
        }

        public virtual EmployeSet EmployeSet
        {
            get => _employeSet;
            set => SetProperty(ref _employeSet, value);
        }

        // Audit standard.
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// CreatedBy and LastModifiedBy are nullable employee ids paired with the CreatedByEmploye
        /// and LastModifiedByEmploye navigations; all audit members are auto-properties and raise
        /// no change notification.
        /// </summary>
        public int? CreatedBy { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public int? LastModifiedBy { get; set; }
        public virtual EmployeSet CreatedByEmploye { get; set; }
        public virtual EmployeSet LastModifiedByEmploye { get; set; }
    }
}
