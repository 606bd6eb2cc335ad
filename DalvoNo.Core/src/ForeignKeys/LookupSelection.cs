/*
 * Runs an action on the WPF UI thread, blocking on the dispatcher when called off it.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Core.ForeignKeys
{
	public static class LookupSelection
	{
		private static void RunOnUiThread(Action action)
		{
			Dispatcher? dispatcher = Application.Current?.Dispatcher;
			if (dispatcher != null && !dispatcher.CheckAccess())
			{
				dispatcher.Invoke(action);
				return;
			}
			// Without a running application, the action runs on the caller's thread.
			action();
		}
	}
}
