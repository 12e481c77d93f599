/*
 * Shares an iTunes library on the network. Refresh starts a background Scan that parses the
 * library file, builds a tree with Build and publishes it as a NodeBrowseable whose track URIs
 * point at the HTTP server. ProcessHttpRequest then streams a track's file, looked up by its track
 * id. The enabled flag, tree, published view and server are guarded by iLock, and events are
 * raised after it is released. NodeBrowseable walks the tree once, recording each item, each
 * container's children and each track's file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyreTro.Net.Core;
using Itunes;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// Shares the iTunes library: reads its XML file in the background, publishes it as the
    /// container "itunes" (Albums, Artists, Genres, Playlists) while enabled, and serves the
    /// tracks' files over HTTP on the current adapter's address. Enabled and Location are kept in
    /// itunes.settings under the user data folder.
    /// </summary>
    class ItunesManager : IItunesManager, IBrowseable, IHttpHandler, IDisposable
    {
        const string kId = "itunes";
        /// <summary>
        /// Used as the server address when no adapter is given.
        /// </summary>
        const uint kLoopback = 0x0100007F;
        /// <summary>
        /// Size of each chunk read from a file while streaming.
        /// </summary>
        const int kBufferBytes = 65536;

        string iSettingsPath;
        bool iEnabled;
        string iLocation;
        /// <summary>
        /// True from Refresh until Scan ends, so only one scan runs at a time.
        /// </summary>
        bool iRefreshing;
        /// <summary>
        /// Text of the time of the last successful scan; empty until one succeeds.
        /// </summary>
        string iLastScan;
        /// <summary>
        /// The last tree read. It is kept when sharing is turned off or a later scan fails.
        /// </summary>
        NodeRoot iTree;
        /// <summary>
        /// Built from iTree for the current server URI; null until a scan succeeds.
        /// </summary>
        NodeBrowseable iBrowseable;
        HttpServer iHttpServer;
        Thread iThread;
        object iLock;

        public ItunesManager(string aRoot, NetworkAdapter aAdapter)
        {
            iSettingsPath = Path.Combine(aRoot, "itunes.settings");
            iEnabled = false;
            iLocation = DefaultLocation;
            iLastScan = string.Empty;
            iLock = new object();
            // Settings are read before the server is made. The defaults set above stay when the
            // file is missing.
            ReadSettings();
            iHttpServer = new HttpServer(Address(aAdapter), this);
        }

        /// <summary>
        /// Scans once in the background when enabled.
        /// </summary>
        public void Start()
        {
            if (Enabled)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Moves the HTTP server to the adapter's address, so the tracks' URLs change.
        /// </summary>
        public void SetAdapter(NetworkAdapter aAdapter)
        {
            lock (iLock)
            {
                // The old server is disposed before a new one is made on the new address. Publish
                // then rebuilds the items so each a.uri uses the new server's URI.
                iHttpServer.Dispose();
                iHttpServer = new HttpServer(Address(aAdapter), this);
                Publish();
            }
            OnContentsChanged();
        }

        public void Dispose()
        {
            // Waits for the last scan thread, if any, before the server is disposed.
            Thread lThread = iThread;
            if (lThread != null)
            {
                lThread.Join();
            }
            iHttpServer.Dispose();
        }

        static uint Address(NetworkAdapter aAdapter)
        {
            return aAdapter == null ? kLoopback : aAdapter.Address();
        }

        #region IItunesManager

        public event EventHandler<EventArgs> StatusChanged;

        public bool Enabled
        {
            get
            {
                return iEnabled;
            }
            set
            {
                bool lScan;
                lock (iLock)
                {
                    // Setting the current value does nothing: no write and no events.
                    if (iEnabled == value)
                    {
                        return;
                    }
                    iEnabled = value;
                    WriteSettings();
                    // A scan starts only when sharing is turned on and there is no tree yet. A
                    // tree from before disabling is shown again at once, without a new scan.
                    lScan = iEnabled && iTree == null;
                }
                // Raised outside the lock. Contents change because items appear or vanish with the
                // flag.
                OnStatusChanged();
                OnContentsChanged();
                if (lScan)
                {
                    Refresh();
                }
            }
        }

        public bool Refreshing
        {
            get
            {
                return iRefreshing;
            }
        }

        public string LastScan
        {
            get
            {
                return iLastScan;
            }
        }

        public string DefaultLocation
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes", "iTunes Music Library.xml");
            }
        }

        public string Location
        {
            get
            {
                return iLocation;
            }
            set
            {
                lock (iLock)
                {
                    // The new location is used from the next scan; the current tree stays.
                    iLocation = value;
                    WriteSettings();
                }
            }
        }

        /// <summary>
        /// Reads the library in a background thread unless a read is under way. A file that is
        /// missing or not a library leaves the content as it was.
        /// </summary>
        public void Refresh()
        {
            lock (iLock)
            {
                // A Refresh during a scan is dropped, not queued.
                if (iRefreshing)
                {
                    return;
                }
                iRefreshing = true;
                iThread = new Thread(Scan);
                iThread.IsBackground = true;
                iThread.Start();
            }
            OnStatusChanged();
        }

        void Scan()
        {
            // Read once, so a Location change during the scan applies from the next one.
            string lLocation = iLocation;
            bool lRead = false;
            try
            {
                ItunesLibrary lLibrary = new ItunesLibrary(lLocation);
                NodeRoot lTree = Build(lLibrary);
                // The tree and the published view are swapped together under the lock, so browsing
                // never sees one without the other.
                lock (iLock)
                {
                    iTree = lTree;
                    Publish();
                }
                lRead = true;
                Log.Write("itunes", "Read {0} tracks from {1}", lLibrary.Items.Count, lLocation);
            }
            catch (Exception e)
            {
                Log.Write("itunes", "Unable to read {0}: {1}", lLocation, e.Message);
            }
            // Refreshing is cleared after success and after failure. LastScan and ContentsChanged
            // follow only a successful read.
            lock (iLock)
            {
                if (lRead)
                {
                    iLastScan = DateTime.Now.ToString();
                }
                iRefreshing = false;
            }
            OnStatusChanged();
            if (lRead)
            {
                OnContentsChanged();
            }
        }

        /// <summary>
        /// The tree of the library's tracks that have a file: by album, by artist then album, by
        /// genre, and the playlists (but that of the whole library) in their own order.
        /// </summary>
        internal static NodeRoot Build(ItunesLibrary aLibrary)
        {
            NodeRoot lRoot = new NodeRoot(kId, "iTunes");
            NodeContainer lAlbums = new NodeContainer(kId + "/albums", "Albums");
            NodeContainer lArtists = new NodeContainer(kId + "/artists", "Artists");
            NodeContainer lGenres = new NodeContainer(kId + "/genres", "Genres");
            NodeContainer lPlaylists = new NodeContainer(kId + "/playlists", "Playlists");
            lRoot.Add(lAlbums.Id, lAlbums);
            lRoot.Add(lArtists.Id, lArtists);
            lRoot.Add(lGenres.Id, lGenres);
            lRoot.Add(lPlaylists.Id, lPlaylists);

            // Builders and parents pair by index: the album builder fills Albums, the artist
            // builder Artists and the genre builder Genres.
            INodeBuilder[] lBuilders = new INodeBuilder[] { new NodeBuilderAlbum(), new NodeBuilderArtist(), new NodeBuilderGenre() };
            NodeContainer[] lParents = new NodeContainer[] { lAlbums, lArtists, lGenres };
            Dictionary<long, ItemDesc> lDescs = new Dictionary<long, ItemDesc>();

            // in album order, so that each container holds its tracks in the album's order
            IEnumerable<ItunesLibraryItem> lItems = aLibrary.Items
                .Where(i => i.Location != null && i.Location.StartsWith("file:"))
                .OrderBy(i => i.AlbumArtist ?? i.Artist, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.Album, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.DiscNumber)
                .ThenBy(i => i.TrackNumber)
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase);

            // AlbumArtist falls back to Artist. Ties go by disc, then track, then name, with case
            // ignored.
            foreach (ItunesLibraryItem lItem in lItems)
            {
                ItemDesc lDesc = new ItemDesc();
                lDesc.LibItem = lItem;
                lDesc.Id = lItem.TrackId.ToString();
                // Keyed by TrackId for the playlists below. A repeated TrackId replaces the
                // earlier entry here, while both still go to the builders.
                lDescs[lItem.TrackId] = lDesc;
                for (int i = 0; i < lBuilders.Length; i++)
                {
                    lBuilders[i].Add(lParents[i], lDesc);
                }
            }

            // The master playlist is skipped. Playlist tracks without a file are not in lDescs and
            // are left out. Item ids come from lPlaylist.NewId, while the ItemDesc still carries
            // the track id that names the file.
            foreach (ItunesLibraryPlaylist lList in aLibrary.Playlists.Where(p => !p.Master))
            {
                NodePlaylist lPlaylist = new NodePlaylist(lPlaylists.NewId(), NodeBuilder.Name(lList.Name));
                lPlaylists.Add(lPlaylist.Id, lPlaylist);
                foreach (long lTrackId in lList.TrackIds)
                {
                    ItemDesc lDesc;
                    if (lDescs.TryGetValue(lTrackId, out lDesc))
                    {
                        lPlaylist.Add(new NodeItem(lPlaylist.NewId(), lDesc));
                    }
                }
            }

            return lRoot;
        }

        /// <summary>
        /// Turns the tree into browse items whose URIs point at the HTTP server. Called under the
        /// lock.
        /// </summary>
        void Publish()
        {
            // Before any successful scan there is no tree, so iBrowseable stays null.
            if (iTree != null)
            {
                // "0" becomes the parent id of the iTunes root container.
                iBrowseable = new NodeBrowseable(iTree, "0", iHttpServer.Uri);
            }
        }

        void OnStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, EventArgs.Empty);
            }
        }

        void OnContentsChanged()
        {
            if (ContentsChanged != null)
            {
                ContentsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The file holds "enabled" or "disabled", then the location, one a line. Missing or
        /// unreadable, sharing is off and the location the default.
        /// </summary>
        void ReadSettings()
        {
            try
            {
                string[] lLines = File.ReadAllLines(iSettingsPath);
                // A one-line file still sets iEnabled, because lLines[1] throws only after that. A
                // missing or empty file leaves both defaults. Every exception is swallowed.
                iEnabled = lLines[0] == "enabled";
                iLocation = lLines[1];
            }
            catch
            {
            }
        }

        void WriteSettings()
        {
            try
            {
                // The setters call this under iLock. A failure is only logged, and the new value
                // stays in memory.
                File.WriteAllLines(iSettingsPath, new string[] { iEnabled ? "enabled" : "disabled", iLocation });
            }
            catch (Exception e)
            {
                Log.Write("itunes", "Unable to save settings: {0}", e.Message);
            }
        }

        #endregion

        #region IBrowseable

        public event EventHandler<EventArgs> ContentsChanged;

        /// <summary>
        /// Null for every id while disabled or before a library was read.
        /// </summary>
        public IItem Metadata(string aId)
        {
            lock (iLock)
            {
                // Checked under the lock, so a disable or a Publish swap cannot happen in the
                // middle of a lookup.
                if (!iEnabled || iBrowseable == null)
                {
                    return null;
                }
                return iBrowseable.Metadata(aId);
            }
        }

        public IEnumerable<IItem> Children(string aId)
        {
            lock (iLock)
            {
                if (!iEnabled || iBrowseable == null)
                {
                    return null;
                }
                return iBrowseable.Children(aId);
            }
        }

        #endregion

        #region IHttpHandler

        public string HttpServerName
        {
            get
            {
                return kId;
            }
        }

        /// <summary>
        /// HttpUri is a track id; its file, or the range of it asked for, is sent while enabled.
        /// </summary>
        public void ProcessHttpRequest(IHttpRequest aRequest)
        {
            string lPath = null;
            lock (iLock)
            {
                // Only the path is looked up under the lock. The file is read after the lock is
                // released, so a long stream does not hold up browsing.
                if (iEnabled && iBrowseable != null)
                {
                    lPath = iBrowseable.File(aRequest.HttpUri);
                }
            }
            // Also not found when sharing is disabled, the track id is unknown, or the file was
            // removed after the scan.
            if (lPath == null || !File.Exists(lPath))
            {
                aRequest.SendResponseNotFound();
                return;
            }
            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for writing.
            using (FileStream lFile = new FileStream(lPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long lFirst;
                long lLast;
                // The whole file's length is announced, then HttpServer.Range gives the inclusive
                // first and last byte to send.
                aRequest.SendResponseFound(lFile.Length);
                HttpServer.Range(aRequest, lFile.Length, out lFirst, out lLast);
                lFile.Position = lFirst;
                // The bounds are inclusive: lFirst 100 and lLast 199 send 100 bytes.
                long lRemaining = lLast - lFirst + 1;
                byte[] lBuffer = new byte[kBufferBytes];
                // Stops when the request's Exit is set or the file ends early. A short read sends
                // only the bytes read: with 10000 bytes left, one 10000-byte write is made.
                while (lRemaining > 0 && !aRequest.Exit)
                {
                    int lBytes = lFile.Read(lBuffer, 0, (int)Math.Min(lBuffer.Length, lRemaining));
                    if (lBytes == 0)
                    {
                        break;
                    }
                    aRequest.Write(lBytes == lBuffer.Length ? lBuffer : lBuffer.Take(lBytes).ToArray());
                    lRemaining -= lBytes;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// The browse items of a library tree, with each item's parent id, and the file of each
    /// track id. A track's a.uri is the server's URI followed by its track id.
    /// </summary>
    class NodeBrowseable : INodeProcessor
    {
        /// <summary>
        /// Prefix of every track's a.uri.
        /// </summary>
        string iUri;
        /// <summary>
        /// Parent for the items being added. Add moves it down into a container and restores it
        /// afterwards.
        /// </summary>
        string iParentId;
        Dictionary<string, IItem> iItems;
        Dictionary<string, List<IItem>> iChildren;
        /// <summary>
        /// One file path per track id, however many containers hold the track.
        /// </summary>
        Dictionary<string, string> iFiles;

        public NodeBrowseable(NodeRoot aRoot, string aParentId, string aUri)
        {
            iUri = aUri;
            iParentId = aParentId;
            iItems = new Dictionary<string, IItem>();
            iChildren = new Dictionary<string, List<IItem>>();
            iFiles = new Dictionary<string, string>();
            // The whole tree is walked here, and nothing changes afterwards.
            aRoot.Process(this);
        }

        public IItem Metadata(string aId)
        {
            IItem lItem;
            iItems.TryGetValue(aId, out lItem);
            return lItem;
        }

        public IEnumerable<IItem> Children(string aId)
        {
            List<IItem> lChildren;
            iChildren.TryGetValue(aId, out lChildren);
            return lChildren;
        }

        public string File(string aTrackId)
        {
            string lPath;
            iFiles.TryGetValue(aTrackId, out lPath);
            return lPath;
        }

        public void Process(NodeItem aNode)
        {
            ItunesLibraryItem lItem = aNode.Desc.LibItem;
            // The item id is the node's own, and the parent is the enclosing container. Empty text
            // fields are left out.
            Media lMedia = new Media(aNode.Id, iParentId);
            AddText(lMedia, "a.title", lItem.Name);
            AddText(lMedia, "a.artist", lItem.Artist);
            AddText(lMedia, "a.album", lItem.Album);
            AddText(lMedia, "a.genre", lItem.Genre);
            AddText(lMedia, "a.codec", Codec(lItem.Kind));
            if (lItem.TrackNumber > 0)
            {
                lMedia.Add("a.track", lItem.TrackNumber.ToString());
            }
            if (lItem.TotalTime > 0)
            {
                // TotalTime is divided by 1000 and BitRate multiplied by 1000: 245000 gives "245"
                // and 320 gives "320000". A zero or negative value omits the field.
                lMedia.Add("a.duration", (lItem.TotalTime / 1000).ToString());
            }
            if (lItem.BitRate > 0)
            {
                lMedia.Add("a.bitrate", (lItem.BitRate * 1000).ToString());
            }
            // Uses the track id, not the node id, so every copy of a track has the same URI.
            lMedia.Add("a.uri", iUri + aNode.Desc.Id);
            // The LocalPath of the file: URI is the disk path that ProcessHttpRequest opens.
            iFiles[aNode.Desc.Id] = new Uri(lItem.Location).LocalPath;
            AddItem(lMedia);
        }

        public void Process(NodeContainer aNode)
        {
            Add(aNode, null);
        }

        public void Process(NodeRoot aNode)
        {
            Add(aNode, null);
        }

        public void Process(NodeAlbum aNode)
        {
            // Only album nodes pass an artist, which makes their container an album.
            Add(aNode, aNode.Artist);
        }

        public void Process(NodeArtist aNode)
        {
            Add(aNode, null);
        }

        public void Process(NodeGenre aNode)
        {
            Add(aNode, null);
        }

        public void Process(NodePlaylist aNode)
        {
            Add(aNode, null);
        }

        /// <summary>
        /// Adds the container (an album when aArtist is not null), then its children under it.
        /// </summary>
        void Add(NodeContainer aNode, string aArtist)
        {
            // The container joins its parent's list before getting a list of its own. iParentId is
            // restored after the children, so the following siblings land under the right parent.
            AddItem(new Container(aNode.Id, iParentId, aNode.Name, aArtist, null, null));
            iChildren[aNode.Id] = new List<IItem>();
            string lParentId = iParentId;
            iParentId = aNode.Id;
            for (uint i = 0; i < aNode.ChildCount; i++)
            {
                aNode.Child(i).Process(this);
            }
            iParentId = lParentId;
        }

        void AddItem(IItem aItem)
        {
            iItems[aItem.Id] = aItem;
            List<IItem> lSiblings;
            // When the parent has no list, the item is only in iItems. The iTunes root, whose
            // parent "0" has no list here, is found by Metadata but appears in no Children list.
            if (iChildren.TryGetValue(iParentId, out lSiblings))
            {
                lSiblings.Add(aItem);
            }
        }

        static void AddText(Media aMedia, string aName, string aValue)
        {
            if (!string.IsNullOrEmpty(aValue))
            {
                aMedia.Add(aName, aValue);
            }
        }

        /// <summary>
        /// The codec named by an iTunes kind such as "MPEG audio file"; null when unknown.
        /// </summary>
        static string Codec(string aKind)
        {
            // Tested in the order below, and the first match wins. A kind containing none of these
            // words gives null, so no a.codec is added.
            if (aKind == null)
            {
                return null;
            }
            if (aKind.Contains("MPEG audio"))
            {
                return "mp3";
            }
            if (aKind.Contains("Lossless"))
            {
                return "alac";
            }
            if (aKind.Contains("AAC"))
            {
                return "aac";
            }
            if (aKind.Contains("AIFF"))
            {
                return "aiff";
            }
            if (aKind.Contains("WAV"))
            {
                return "wav";
            }
            return null;
        }
    }
}
