// Stand-in for the iTunes library reader (namespace Itunes): reads an iTunes library XML file's
// tracks and playlists, the property-list parsing handed on to plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace Itunes
{
    /// <summary>
    /// One entry of the library's "Tracks" dictionary. Missing text fields are null and missing
    /// numbers 0; TotalTime is in milliseconds, BitRate in kbit/s, Location a file:// URL.
    /// </summary>
    public class ItunesLibraryItem
    {
        internal ItunesLibraryItem(NSDictionary aTrack)
        {
            TrackId = Number(aTrack, "Track ID");
            Name = Text(aTrack, "Name");
            Artist = Text(aTrack, "Artist");
            AlbumArtist = Text(aTrack, "Album Artist");
            Album = Text(aTrack, "Album");
            Genre = Text(aTrack, "Genre");
            Kind = Text(aTrack, "Kind");
            DiscNumber = Number(aTrack, "Disc Number");
            TrackNumber = Number(aTrack, "Track Number");
            TotalTime = Number(aTrack, "Total Time");
            BitRate = Number(aTrack, "Bit Rate");
            Location = Text(aTrack, "Location");
        }

        public long TrackId { get; private set; }
        public string Name { get; private set; }
        public string Artist { get; private set; }
        public string AlbumArtist { get; private set; }
        public string Album { get; private set; }
        public string Genre { get; private set; }
        public string Kind { get; private set; }
        public long DiscNumber { get; private set; }
        public long TrackNumber { get; private set; }
        public long TotalTime { get; private set; }
        public long BitRate { get; private set; }
        public string Location { get; private set; }

        internal static string Text(NSDictionary aDictionary, string aKey)
        {
            NSObject lValue = aDictionary.ObjectForKey(aKey);
            return lValue == null ? null : lValue.ToString();
        }

        internal static long Number(NSDictionary aDictionary, string aKey)
        {
            NSNumber lValue = aDictionary.ObjectForKey(aKey) as NSNumber;
            return lValue == null ? 0 : lValue.ToLong();
        }
    }

    /// <summary>
    /// A playlist: its name and the track ids of its "Playlist Items", in order.
    /// </summary>
    public class ItunesLibraryPlaylist
    {
        internal ItunesLibraryPlaylist(NSDictionary aPlaylist)
        {
            Name = ItunesLibraryItem.Text(aPlaylist, "Name");
            NSNumber lMaster = aPlaylist.ObjectForKey("Master") as NSNumber;
            Master = lMaster != null && lMaster.ToBool();
            TrackIds = new List<long>();
            NSArray lItems = aPlaylist.ObjectForKey("Playlist Items") as NSArray;
            if (lItems != null)
            {
                foreach (NSObject lItem in lItems)
                {
                    TrackIds.Add(ItunesLibraryItem.Number((NSDictionary)lItem, "Track ID"));
                }
            }
        }

        public string Name { get; private set; }
        /// <summary>
        /// The playlist of the whole library.
        /// </summary>
        public bool Master { get; private set; }
        public IList<long> TrackIds { get; private set; }
    }

    /// <summary>
    /// An iTunes library XML file as read when constructed. A missing file or one that is not a
    /// library throws.
    /// </summary>
    public class ItunesLibrary
    {
        public ItunesLibrary(string aPath)
        {
            NSDictionary lRoot = PropertyListParser.Parse(new FileInfo(aPath)) as NSDictionary;
            NSDictionary lTracks = lRoot == null ? null : lRoot.ObjectForKey("Tracks") as NSDictionary;
            if (lTracks == null)
            {
                throw new ApplicationException(aPath + " is not an iTunes library");
            }

            Items = new List<ItunesLibraryItem>();
            foreach (KeyValuePair<string, NSObject> lTrack in lTracks)
            {
                Items.Add(new ItunesLibraryItem((NSDictionary)lTrack.Value));
            }

            Playlists = new List<ItunesLibraryPlaylist>();
            NSArray lPlaylists = lRoot.ObjectForKey("Playlists") as NSArray;
            if (lPlaylists != null)
            {
                foreach (NSObject lPlaylist in lPlaylists)
                {
                    Playlists.Add(new ItunesLibraryPlaylist((NSDictionary)lPlaylist));
                }
            }
        }

        public IList<ItunesLibraryItem> Items { get; private set; }
        public IList<ItunesLibraryPlaylist> Playlists { get; private set; }
    }
}
