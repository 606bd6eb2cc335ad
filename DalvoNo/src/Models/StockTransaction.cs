/*
 * Records one stock movement: a quantity in a depot with a movement type and a timestamp. Every
 * movement is tied to an incoming line and can also point to an avoir line and a sortie line.
 * ForeignKey attributes bind each navigation to its id property. Every property, the navigations
 * included, notifies listeners through SetProperty.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models {

    public class StockTransaction : BindableBase, IPKable, IPKable<int> {

		private int id;
		public int Id {
			get => id;
			set => SetProperty(ref id, value);
		}

		private int depotSetId;
		public int DepotSetId {
			get => depotSetId;
			set => SetProperty(ref depotSetId, value);
		}

		private decimal qte;
		/// <summary>
		/// Stored with 18 digits, 4 of them after the decimal point, so a quantity like 0.00005
		/// cannot keep its full precision.
		/// </summary>
		[Precision(18, 4)]
		public decimal Qte {
			get => qte;
			set => SetProperty(ref qte, value);
		}

		private DateTime lastModified;
		public DateTime LastModified {
			get => lastModified;
			set => SetProperty(ref lastModified, value);
		}

		private StockTransactionType stockTransactionType;
		public StockTransactionType StockTransactionType {
			get => stockTransactionType;
			set => SetProperty(ref stockTransactionType, value);
		}

		private int ligneEntreeId;
		/// <summary>
		/// Not nullable, so every movement needs an incoming line.
		/// </summary>
		public int LigneEntreeId {
			get => ligneEntreeId;
			set => SetProperty(ref ligneEntreeId, value);
		}
		private LigneEntreeSet ligneEntreeSet;
		[ForeignKey(nameof(LigneEntreeId))]
		public virtual LigneEntreeSet LigneEntreeSet {
			get => ligneEntreeSet;
			set => SetProperty(ref ligneEntreeSet, value);
		}

		private int? ligneAvoirId;
		/// <summary>
		/// Nullable, so a movement can exist without an avoir line.
		/// </summary>
		public int? LigneAvoirId {
			get => ligneAvoirId;
			set => SetProperty(ref ligneAvoirId, value);
		}
		private LigneAvoirSet ligneAvoirSet;
		[ForeignKey(nameof(LigneAvoirId))]
		public virtual LigneAvoirSet LigneAvoirSet {
			get => ligneAvoirSet;
			set => SetProperty(ref ligneAvoirSet, value);
		}

		private int? ligneSortieId;
		/// <summary>
		/// Nullable, so a movement can exist without a sortie line.
		/// </summary>
		public int? LigneSortieId {
			get => ligneSortieId;
			set => SetProperty(ref ligneSortieId, value);
		}
		private LigneSortieSet ligneSortieSet;
		[ForeignKey(nameof(LigneSortieId))]
		public virtual LigneSortieSet LigneSortieSet {
			get => ligneSortieSet;
			set => SetProperty(ref ligneSortieSet, value);
		}

		private DepotSet depotSet;
		[ForeignKey(nameof(DepotSetId))]
		public DepotSet DepotSet {
			get => depotSet;
			set => SetProperty(ref depotSet, value);
		}

	}
}
