/*
 * A lookup entry pairs a key with display text, which ToString returns; the non-generic subclass
 * fixes the key to int.
 */
namespace DalvoNo.Core.ForeignKeys
{
	public class ForeignKeyEntity<TKey> where TKey : notnull
	{
		public required TKey Id { get; set; }

		public required string Value { get; set; }

		public object? Tag { get; set; } = null;

		public override string? ToString()
		{
			return Value;
		}
	}

	public class ForeignKeyEntity : ForeignKeyEntity<int>
	{
	}
}
