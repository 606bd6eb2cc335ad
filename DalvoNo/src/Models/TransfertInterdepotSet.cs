/*
 * Records one physical transfer of products from a source depot to a destination depot. It stores
 * the employee, a date, remarks, a cancellation flag and date, and the transfer lines. Scalar
 * fields and the EmployeSet navigation notify through SetProperty, while the two depot navigations
 * and Lignes are plain auto-properties.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models
{
    /// <summary>
    /// Transfert Inter-Dépôt : trace un transfert physique de produits
    /// d'un dépôt source vers un dépôt destination.
    /// </summary>
    public class TransfertInterdepotSet : BindableBase, IPKable, IEmployeTracable
    {
        private int id;
        public int Id { get => id; set => SetProperty(ref id, value); }

        /// <summary>
        /// Nullable, so a transfer may carry no employee; the EmployeSet navigation below is stored
        /// separately and is not kept in step with this id here.
        /// </summary>
        private int? employeSetId;
        public int? EmployeSetId { get => employeSetId; set => SetProperty(ref employeSetId, value); }
        private EmployeSet? employeSet;
        public virtual EmployeSet? EmployeSet { get => employeSet; set => SetProperty(ref employeSet, value); }

        private DateTime date;
        [SearchUI(nameof(Date))]
        public DateTime Date { get => date; set => SetProperty(ref date, value); }
        /// <summary>
        /// Source and destination are separate non-nullable ids, 0 until assigned, and each is
        /// paired with a DepotSet navigation further down.
        /// </summary>
        private int depotSourceId;
        public int DepotSourceId { get => depotSourceId; set => SetProperty(ref depotSourceId, value); }
        private int depotDestinationId;
        public int DepotDestinationId { get => depotDestinationId; set => SetProperty(ref depotDestinationId, value); }
        private string observations;
        public string Observations { get => observations; set => SetProperty(ref observations, value); }
        private bool isAnnule;
        /// <summary>
        /// Cancellation is a flag plus an optional date; setting IsAnnule does not fill
        /// DateAnnulation in this class.
        /// </summary>
        public bool IsAnnule { get => isAnnule; set => SetProperty(ref isAnnule, value); }
        private DateTime? dateAnnulation;
        public DateTime? DateAnnulation { get => dateAnnulation; set => SetProperty(ref dateAnnulation, value); }

        public virtual DepotSet DepotSource { get; set; } = null!;
        public virtual DepotSet DepotDestination { get; set; } = null!;
        /// <summary>
        /// Starts as an empty list so lines can be added at once.
        /// </summary>
        public virtual ICollection<LigneTransfertInterdepotSet> Lignes { get; set; } = new List<LigneTransfertInterdepotSet>();
    }
}
