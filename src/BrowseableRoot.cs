/*
 * Presents the top of the browse tree. Id "0" lists the iTunes container and then the root
 * plugin's children, ids under "itunes" go to the iTunes manager, and every other id goes to the
 * plugin whose ContainerId is its longest prefix. A background thread loads plugins from a local
 * git clone and fetches it every ten minutes. It rebuilds the plugin tree when HEAD moves and
 * refreshes plugins whose time has come. iRoot is swapped whole under iLock, and readers take one
 * snapshot of it per call. Nothing runs until Start is called, and Dispose stops the thread and
 * waits for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyreTro.Git;
using CyreTro.Net.Core;
using CyreTro.Net.Device;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// The browse tree under "0": the iTunes library's container, then the web plugins read from
    /// the plugin repository. It also manages the plugins for the settings page and serves the
    /// device's resources: artwork from the plugin caches, the rest from the presentation.
    /// </summary>
    class BrowseableRoot : IBrowseable, IResourceManager, IPluginManager, IDisposable
    {
        const string kItunesId = "itunes";
        const string kCachePrefix = "cache/";
        /// <summary>
        /// Time between fetches. A failed fetch also waits this long, because Fetch sets the next
        /// time before trying.
        /// </summary>
        static readonly TimeSpan kFetchInterval = new TimeSpan(0, 10, 0);

        string iName;
        string iGitUri;
        string iGitPath;
        Presentation iPresentation;
        Persistor iPersistor;
        IResolver iResolver;
        ItunesManager iItunesManager;
        Repository iRepository;
        /// <summary>
        /// HEAD id of the last Load. It is null until then, so the first Fetch that succeeds always
        /// loads.
        /// </summary>
        string iHeadId;
        /// <summary>
        /// Root of the plugin tree. Load replaces it whole under iLock; other members read it once
        /// into a local.
        /// </summary>
        IPlugin iRoot;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass of Run fetches at once.
        /// </summary>
        DateTime iNextFetch;
        Thread iThread;
        ManualResetEvent iStop;
        /// <summary>
        /// SetEnabled and Refresh set this to cut the thread's one-second wait short.
        /// </summary>
        AutoResetEvent iWake;
        object iLock;

        public BrowseableRoot(string aName, NetworkAdapter aAdapter, string aRoot, string aGitUri, IDeviceManager aDeviceManager, INetworkManager aNetworkManager, Presentation aPresentation)
        {
            iName = aName;
            iGitUri = aGitUri;
            iGitPath = Path.Combine(aRoot, "Plugins");
            iPresentation = aPresentation;
            iPersistor = new Persistor(aRoot);
            iResolver = new Resolver();
            iItunesManager = new ItunesManager(aRoot, aAdapter);
            // iTunes changes are passed on unchanged as this tree's ContentsChanged.
            iItunesManager.ContentsChanged += EventItunesContentsChanged;
            iStop = new ManualResetEvent(false);
            iWake = new AutoResetEvent(false);
            iLock = new object();

            aPresentation.PageMain.Init(aNetworkManager, this, iItunesManager, aDeviceManager);
        }

        public void Start()
        {
            iItunesManager.Start();
            iThread = new Thread(Run);
            iThread.IsBackground = true;
            iThread.Start();
        }

        public void SetAdapter(NetworkAdapter aAdapter)
        {
            iItunesManager.SetAdapter(aAdapter);
        }

        public string PresentationUri
        {
            get
            {
                return iPresentation.PresentationUri;
            }
        }

        public void Dispose()
        {
            // The thread sees the stop at its next wait and exits after its current pass, which
            // Join waits for. The repository is disposed only after that, so the thread is no
            // longer using it.
            iStop.Set();
            if (iThread != null)
            {
                iThread.Join();
            }
            iItunesManager.Dispose();
            if (iRepository != null)
            {
                iRepository.Dispose();
            }
        }

        #region Plugin repository

        /// <summary>
        /// Reads the repository as last fetched, then fetches it from time to time, and refreshes
        /// each active plugin whose refresh has come.
        /// </summary>
        void Run()
        {
            try
            {
                // An existing clone is read before any network fetch, so its plugins are available
                // before the first fetch ends. If this throws, the error is logged and the loop
                // still runs: Fetch then clones when no repository was opened, or fetches and
                // retries Load because iHeadId is still null.
                if (Directory.Exists(iGitPath))
                {
                    iRepository = new Repository(iGitUri, iGitPath);
                    Load();
                }
            }
            catch (Exception e)
            {
                Log.Write("git", "Unable to read plugins: {0}", e.Message);
            }
            // WaitAny returns 0 when iStop is set, which ends the loop. A wake or the one-second
            // timeout runs another pass, so due refreshes are checked about once a second.
            do
            {
                if (DateTime.Now >= iNextFetch)
                {
                    Fetch();
                }
                RefreshDue();
            }
            while (WaitHandle.WaitAny(new WaitHandle[] { iStop, iWake }, 1000) != 0);
        }

        /// <summary>
        /// Clones the repository when there is no clone yet, else fetches it, and rebuilds the
        /// plugins when its HEAD has moved.
        /// </summary>
        internal void Fetch()
        {
            // Set before the attempt, so a failing clone or fetch is retried only after the
            // interval.
            iNextFetch = DateTime.Now + kFetchInterval;
            try
            {
                // With no clone yet, constructing the repository makes one; later passes only
                // fetch.
                if (iRepository == null)
                {
                    iRepository = new Repository(iGitUri, iGitPath);
                }
                else
                {
                    iRepository.Fetch();
                }
                // A fetch that leaves HEAD where it was keeps the current plugins and their state.
                if (iRepository.HeadId != iHeadId)
                {
                    Load();
                }
            }
            catch (Exception e)
            {
                Log.Write("git", "Unable to fetch {0}: {1}", iGitUri, e.Message);
            }
        }

        /// <summary>
        /// Builds the plugins from the HEAD tree's folder.xml. Each plugin that was there before
        /// carries on from its old self, and the caches of plugins that left are deleted.
        /// </summary>
        void Load()
        {
            string lHeadId = iRepository.HeadId;
            ITree lTree = iRepository.Head;
            // Parsed outside the lock, so the old plugins stay in use while this runs. A throw
            // here reaches Fetch or Run, which log it.
            IPlugin lRoot = new PluginFolder(lTree.GetBlob("folder.xml"), iPersistor, null, iResolver, lTree);
            lock (iLock)
            {
                if (iRoot != null)
                {
                    // Old plugins are matched to new ones by Id, taking the first match in
                    // pre-order. A matched plugin hands its state over through InitialiseFrom. An
                    // old Id with no match has its persisted cache deleted, and an IOException
                    // from that is ignored so the swap still happens.
                    List<IPlugin> lPlugins = AllPlugins(lRoot);
                    foreach (IPlugin lOld in AllPlugins(iRoot))
                    {
                        IPlugin lNew = lPlugins.FirstOrDefault(p => p.Id == lOld.Id);
                        if (lNew != null)
                        {
                            lNew.InitialiseFrom(lOld);
                        }
                        else
                        {
                            try
                            {
                                iPersistor.Delete(lOld.Id);
                            }
                            catch (IOException)
                            {
                            }
                        }
                    }
                }
                iRoot = lRoot;
                iHeadId = lHeadId;
            }
            // Events are raised after the lock is released: PluginListChanged for the list, then
            // Changed for state and contents.
            Log.Write("git", "Plugins loaded from {0}", lHeadId);
            if (PluginListChanged != null)
            {
                PluginListChanged(this, EventArgs.Empty);
            }
            Changed();
        }

        /// <summary>
        /// Refreshes each active plugin whose next refresh has come, telling listeners after each.
        /// </summary>
        internal void RefreshDue()
        {
            // Read once, so a Load swapping iRoot during the walk does not change which plugins
            // are visited.
            IPlugin lRoot = iRoot;
            if (lRoot == null)
            {
                return;
            }
            foreach (IPlugin lPlugin in AllPlugins(lRoot))
            {
                DateTime? lNext = lPlugin.NextRefresh;
                // Only active plugins whose refresh time is at or before now. Refresh(string)
                // makes a plugin due by setting its time to now.
                if (lPlugin.Active && lNext != null && lNext.Value <= DateTime.Now)
                {
                    try
                    {
                        // Shares iLock with Load, so Load never hands over the state of a plugin
                        // that is in the middle of a refresh.
                        lock (iLock)
                        {
                            lPlugin.Refresh();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("plugin", "Unable to refresh {0}: {1}", lPlugin.Id, e.Message);
                    }
                    // Raised after every attempt, whether or not it failed.
                    Changed();
                }
            }
        }

        /// <summary>
        /// Plugin state listeners are told first, then browse listeners, both with EventArgs.Empty.
        /// </summary>
        void Changed()
        {
            if (PluginStateChanged != null)
            {
                PluginStateChanged(this, EventArgs.Empty);
            }
            if (ContentsChanged != null)
            {
                ContentsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The plugin and all below it, each before its children.
        /// </summary>
        static List<IPlugin> AllPlugins(IPlugin aPlugin)
        {
            // Pre-order. For root R with children A (with child A1) and B, the list is R, A, A1,
            // B. It is rebuilt on each call, so every lookup walks the whole tree.
            List<IPlugin> lPlugins = new List<IPlugin>();
            lPlugins.Add(aPlugin);
            foreach (IPlugin lPlugin in aPlugin.Plugins)
            {
                lPlugins.AddRange(AllPlugins(lPlugin));
            }
            return lPlugins;
        }

        /// <summary>
        /// The first plugin in pre-order with that Id. Null when there is none or before any load.
        /// </summary>
        IPlugin Find(string aId)
        {
            IPlugin lRoot = iRoot;
            if (lRoot == null)
            {
                return null;
            }
            return AllPlugins(lRoot).FirstOrDefault(p => p.Id == aId);
        }

        #endregion

        #region IPluginManager

        public event EventHandler<EventArgs> PluginListChanged;
        public event EventHandler<EventArgs> PluginStateChanged;

        public IEnumerable<IWebApp> PluginList
        {
            get
            {
                IPlugin lRoot = iRoot;
                DateTime lNow = DateTime.Now;
                if (lRoot == null)
                {
                    // An empty list, not null, before any plugins are loaded.
                    return new List<IWebApp>();
                }
                // One lNow is passed to every WebApp, so all entries are built against the same
                // instant.
                return AllPlugins(lRoot).Select(p => (IWebApp)new WebApp(p, lNow)).ToList();
            }
        }

        public void SetEnabled(string aId, bool aValue)
        {
            IPlugin lPlugin = Find(aId);
            if (lPlugin != null)
            {
                // Changed tells listeners at once, and the wake lets the thread check at once
                // whether the plugin is now due.
                lPlugin.Enabled = aValue;
                Changed();
                iWake.Set();
            }
        }

        public void Refresh(string aId)
        {
            IPlugin lPlugin = Find(aId);
            if (lPlugin != null)
            {
                // Due from now. The woken thread's RefreshDue picks it up only if the plugin is
                // active.
                lPlugin.NextRefresh = DateTime.Now;
                iWake.Set();
            }
        }

        #endregion

        #region IBrowseable

        public event EventHandler<EventArgs> ContentsChanged;

        void EventItunesContentsChanged(object sender, EventArgs e)
        {
            if (ContentsChanged != null)
            {
                ContentsChanged(this, e);
            }
        }

        static bool IsItunes(string aId)
        {
            // Matches "itunes" and "itunes/..." but not an id such as "itunesx".
            return aId == kItunesId || aId.StartsWith(kItunesId + "/");
        }

        /// <summary>
        /// The plugin with the longest ContainerId that starts aId; aPath is the rest of aId up to
        /// a '#', null when empty, and aHash what follows the '#', else null.
        /// </summary>
        IPlugin Route(string aId, out string aPath, out string aHash)
        {
            aPath = null;
            aHash = null;
            IPlugin lRoot = iRoot;
            if (lRoot == null)
            {
                return null;
            }
            // The longest matching prefix wins: with ContainerIds "a/" and "a/b/", the id "a/b/c"
            // goes to the "a/b/" plugin.
            IPlugin lPlugin = AllPlugins(lRoot).Where(p => aId.StartsWith(p.ContainerId)).OrderByDescending(p => p.ContainerId.Length).FirstOrDefault();
            if (lPlugin != null)
            {
                string lRest = aId.Substring(lPlugin.ContainerId.Length);
                // Splits at the last '#'. For ContainerId "radio/" and id "radio/uk#7", aPath is
                // "uk" and aHash is "7". The id "radio/" alone gives null for both.
                int lHash = lRest.LastIndexOf('#');
                if (lHash >= 0)
                {
                    aHash = lRest.Substring(lHash + 1);
                    lRest = lRest.Substring(0, lHash);
                }
                if (lRest.Length > 0)
                {
                    aPath = lRest;
                }
            }
            return lPlugin;
        }

        public IItem Metadata(string aId)
        {
            if (aId == "0")
            {
                // The root gets parent id "-1" and the name given to the constructor. It has no
                // artist, so it is a plain container.
                return new Container("0", "-1", iName, null, null, null);
            }
            if (IsItunes(aId))
            {
                return iItunesManager.Metadata(aId);
            }
            string lPath;
            string lHash;
            IPlugin lPlugin = Route(aId, out lPath, out lHash);
            if (lPlugin == null)
            {
                return null;
            }
            if (lHash != null)
            {
                return lPlugin.Browseable.Metadata(lPath, lHash);
            }
            return lPlugin.Browseable.Metadata(lPath);
        }

        public IEnumerable<IItem> Children(string aId)
        {
            if (aId == "0")
            {
                List<IItem> lChildren = new List<IItem>();
                // This is null while sharing is off or before a library was read, and is then left
                // out.
                IItem lItunes = iItunesManager.Metadata(kItunesId);
                if (lItunes != null)
                {
                    lChildren.Add(lItunes);
                }
                IPlugin lRoot = iRoot;
                if (lRoot != null)
                {
                    // The plugins' top level comes from the root plugin, asked with a null path.
                    IEnumerable<IItem> lPlugins = lRoot.Browseable.Children(null);
                    if (lPlugins != null)
                    {
                        lChildren.AddRange(lPlugins);
                    }
                }
                return lChildren;
            }
            if (IsItunes(aId))
            {
                return iItunesManager.Children(aId);
            }
            string lPath;
            string lHash;
            IPlugin lPlugin = Route(aId, out lPath, out lHash);
            // An id with a '#' never has children here.
            if (lPlugin == null || lHash != null)
            {
                return null;
            }
            return lPlugin.Browseable.Children(lPath);
        }

        #endregion

        #region IResourceManager

        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter)
        {
            // "cache/art/1.jpg" reaches the persistor as "art/1.jpg"; every other tail goes to the
            // presentation.
            if (aUriTail.StartsWith(kCachePrefix))
            {
                iPersistor.WriteResource(aUriTail.Substring(kCachePrefix.Length), aIpAddress, aLanguageList, aWriter);
            }
            else
            {
                iPresentation.WriteResource(aUriTail, aIpAddress, aLanguageList, aWriter);
            }
        }

        #endregion
    }
}
