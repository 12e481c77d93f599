/*
 * Declares a list of web apps, per-id enable and refresh calls, and events for list and state
 * changes.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.MediaServer
{
	public interface IPluginManager
	{
		event EventHandler<EventArgs> PluginListChanged;
		event EventHandler<EventArgs> PluginStateChanged;
		IEnumerable<IWebApp> PluginList { get; }
		void SetEnabled(string aId, bool aValue);
		void Refresh(string aId);
	}
}
