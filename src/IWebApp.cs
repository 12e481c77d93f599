/*
 * Exposes read-only descriptive values and three state flags for one web app, as listed by the
 * plugin manager.
 */
using System;

namespace CyreTro.MediaServer
{
	public interface IWebApp
	{
		string Id { get; }
		string Name { get; }
		uint Period { get; }
		string Description { get; }
		string Link { get; }
		string Artwork { get; }
		string Type { get; }
		bool Enabled { get; }
		bool Active { get; }
		bool Dormant { get; }		
	}
}
