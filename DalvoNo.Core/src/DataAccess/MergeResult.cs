/*
 * Holds three integer counts in an immutable record, settable only in an object initializer;
 * record equality compares instances by these backing fields.
 */
namespace DalvoNo.Core.DataAccess
{
	public record MergeResult
	{
		/// <summary>
		/// Counts left unset stay at zero.
		/// </summary>
		private readonly int tablesAffected;

		private readonly int recordsDeleted;

		private readonly int duplicateJunctionRowsRemoved;

		public int TablesAffected
		{
			get
			{
				return tablesAffected;
			}
			init
			{
				tablesAffected = value;
			}
		}

		public int RecordsDeleted
		{
			get
			{
				return recordsDeleted;
			}
			init
			{
				recordsDeleted = value;
			}
		}

		public int DuplicateJunctionRowsRemoved
		{
			get
			{
				return duplicateJunctionRowsRemoved;
			}
			init
			{
				duplicateJunctionRowsRemoved = value;
			}
		}
	}
}
