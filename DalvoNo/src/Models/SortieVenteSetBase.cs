/*
 * Adds a client link, psychotropic-drug flags and register-cancellation data to SortieBase. Only
 * the client id and navigation raise change notifications; the flags are plain auto-properties.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace DalvoNo.Models {
	public class SortieVenteSetBase : SortieBase {

		private int? _clientSetId;
		public int? ClientSetId
		{
			get => _clientSetId;
			set => SetProperty(ref _clientSetId, value);
		}

		private ClientSet _clientSet;
		public virtual ClientSet ClientSet
		{
			get => _clientSet;
			set => SetProperty(ref _clientSet, value);
		}

		public bool ContainsPsychotrope { get; set; }
		public ListePsychotrope? ListePsychotropeType { get; set; }
		public bool HasPiecesJustificatives { get; set; }
		public bool IsAnnuleOrdonnancier { get; set; }
		/// <summary>
		/// The cancellation reason is limited to 300 characters.
		/// </summary>
		[MaxLength(300)]
		public string MotifAnnulation { get; set; }

	}
}
