/*
 * Maps each lookup collection to its refresh command through weak keys, so a mapping lives only as
 * long as its collection; registering again replaces the command.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DalvoNo.Core.ForeignKeys
{
	public static class LookupRefreshRegistry
	{
		private static readonly ConditionalWeakTable<object, ICommand> _refreshCommands = new();

		public static void Register(object? collection, ICommand refreshCommand)
		{
			if (collection is null || refreshCommand is null)
				return;

			_refreshCommands.AddOrUpdate(collection, refreshCommand);
		}

		public static ICommand? Resolve(object? collection)
		{
			if (collection is null)
				return null;

			// A collection that was never registered resolves to null.
			return _refreshCommands.TryGetValue(collection, out var refreshCommand) ? refreshCommand : null;
		}
	}
}
