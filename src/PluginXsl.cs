/*
 * Turns an XSL stylesheet blob into a browseable plugin. The stylesheet is compiled once and run
 * on an empty plugin element to read the plugin's settings, then run once per container path to
 * produce folder XML. Browsing goes through an updateable wrapper whose inner browseable starts as
 * a placeholder and is later swapped for a tree of XslPath nodes built by Refresh. Refresh either
 * reads the active cache or fills a replacement cache, activates it, and schedules the next
 * refresh from the cache's creation time plus the period in minutes. Transform results are cached
 * under the plugin id plus the path, so later browse calls reuse the stored XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Net.Sockets;

using CyreTro.Git;

namespace CyreTro.MediaServer
{
    public class PluginXsl : Plugin
    {
        /// <summary>
        /// Compiled once in the constructor and shared by GetPluginDetails and every Transform
        /// call, including those made while building the XslPath tree.
        /// </summary>
        private XslCompiledTransform iXsl;

        private string iName;
        /// <summary>
        /// Refresh interval in minutes, since it fills the minutes slot of the TimeSpan; zero means
        /// no refresh is ever scheduled.
        /// </summary>
        private uint iPeriod;
        private string iDescription;
        private string iLink;
        private string iArtwork;

        /// <summary>
        /// Path of the root container, taken from the plugin element's container text and used as
        /// the root XslPath's path.
        /// </summary>
        private string iPath;
        /// <summary>
        /// Comes from the optional type attribute of the container element and stays null when that
        /// attribute is absent; the value "html" turns on entity decoding in XslPath.
        /// </summary>
        private string iType;

        /// <summary>
        /// When true, the next Refresh builds the tree from the already active cache instead of
        /// creating a replacement; it is cleared after that single use.
        /// </summary>
        private bool iRefreshFromCache;

        /// <summary>
        /// Null means no refresh is scheduled.
        /// </summary>
        private DateTime? iNextRefresh;

        /// <summary>
        /// Handed out by Browseable, so callers keep one object while Update swaps what it
        /// delegates to.
        /// </summary>
        private BrowseableGitUpdateable iBrowseable;

        public PluginXsl(
                    IBlob aBlob,
                    string aId,
                    IPersistor aPersistor,
                    IPlugin aParent,
                    IResolver aResolver
                        )
            : base(aBlob, aId, aPersistor, aParent, aResolver)
        {
            // The blob bytes are decoded by StreamReader, which uses UTF-8 unless a byte order
            // mark says otherwise, and are then parsed as XML; malformed XML throws out of the
            // constructor.
            XmlDocument lXslDoc;
            using (StreamReader reader = new StreamReader(new MemoryStream(iBlob.Contents)))
            {
                lXslDoc = new XmlDocument();
                lXslDoc.LoadXml(reader.ReadToEnd());
            }

            iXsl = new XslCompiledTransform();
            // These settings enable the document function and embedded script blocks; no resolver
            // is passed for imports or includes.
            iXsl.Load(lXslDoc, new XsltSettings(true, true), null);

            // This must run after Load, because GetPluginDetails transforms with iXsl.
            XmlDocument lPlugin = GetPluginDetails();
            XPathNavigator lNavigator = lPlugin.CreateNavigator();

            // Each of these elements must be present, because Value is read straight from the
            // selected node. The period must parse as a non-negative integer, or uint.Parse
            // throws.
            iName = lNavigator.SelectSingleNode("/plugin/name").Value.Trim();
            iPeriod = uint.Parse(lNavigator.SelectSingleNode("/plugin/period").Value.Trim());
            iDescription = lNavigator.SelectSingleNode("/plugin/description").Value.Trim();
            iLink = lNavigator.SelectSingleNode("/plugin/link").Value.Trim();
            iArtwork = lNavigator.SelectSingleNode("/plugin/artwork").Value.Trim();

            iPath = lNavigator.SelectSingleNode("/plugin/container").Value.Trim();

            // The enabled element is optional and defaults to false; when present, bool.Parse
            // accepts only true or false, ignoring case.
            XPathNavigator lEnabledNode = lNavigator.SelectSingleNode("/plugin/enabled");
            bool lEnabled = false;
            if (lEnabledNode != null)
            {
                lEnabled = bool.Parse(lEnabledNode.Value.Trim());
            }

            XPathNavigator lTypeNode = lNavigator.SelectSingleNode("/plugin/container/@type");
            if (lTypeNode != null)
            {
                iType = lTypeNode.Value.Trim();
            }

            // Setting this to now makes the first refresh due at once.
            iNextRefresh = DateTime.Now;
            // Without an active cache, the enabled flag is applied and a "downloading" placeholder
            // is shown until Refresh fills a new cache. With an active cache, Enabled is left
            // untouched and the first Refresh rebuilds the tree from that cache behind an
            // "initialising" placeholder.
            if (iPluginCache.Active == null)
            {
                Enabled = lEnabled;
                iRefreshFromCache = false;
                iBrowseable = new BrowseableGitUpdateable(new BrowseableGitDownloading(this));
            }
            else
            {
                iRefreshFromCache = true;
                iBrowseable = new BrowseableGitUpdateable(new BrowseableGitInitialising(this));
            }
            iNextRefresh = DateTime.Now;
        }

        public override DateTime? NextRefresh
        {
            get
            {
                return iNextRefresh;
            }
            set
            {
                iNextRefresh = value;
            }
        }

        public override IBrowseableGit Browseable
        {
            get
            {
                return iBrowseable;
            }
        }

        /// <summary>
        /// Called when this instance replaces an earlier plugin. If the hashes match, the
        /// stylesheet is the same, so the earlier browseable tree and schedule are adopted without
        /// running any transform. Otherwise the cache flag is cleared and a full refresh runs at
        /// once, so cached output from the old stylesheet is not reused.
        /// </summary>
        public override void InitialiseFrom(IPlugin aPlugin)
        {
            if (Hash == aPlugin.Hash) // plugin is identical to the one it replaces
            {
                iBrowseable.Update(aPlugin.Browseable);
                iNextRefresh = aPlugin.NextRefresh;
                iRefreshFromCache = false;
            }
            else
            {
                iRefreshFromCache = false;
                Refresh();
            }
        }

        public override void Refresh()
        {
            if (iRefreshFromCache)
            {
                // Each XslPath in the new tree calls Transform with the active cache, so paths
                // already stored there are loaded from it rather than transformed again.
                iBrowseable.Update(new BrowseableGitXsl(this, iPath, iType, iPluginCache.Active, iResolver));
                if (iPeriod != 0)
                {
                    // For example, a cache created at 10:00 with a period of 90 gives a next
                    // refresh at 11:30.
                    iNextRefresh = iPluginCache.Active.CreationTime + new TimeSpan(0, 0, (int)iPeriod, 0, 0);
                }
                else
                {
                    iNextRefresh = null;
                }
                iRefreshFromCache = false;
            }
            else
            {
                // The order matters here. A replacement cache is created, the artwork is written
                // into it, and the whole tree is built against it, which runs every transform and
                // stores the results. Only then is the replacement activated, and only after that
                // does the wrapper switch, so readers keep seeing the old tree until the new one
                // is complete. The schedule is computed from the newly active cache's creation
                // time.
                iPluginCache.CreateReplacement();
                ICache lCache = iPluginCache.Replacement;
                lCache.WriteImage(iArtwork);
                BrowseableGitXsl lBrowseable = new BrowseableGitXsl(this, iPath, iType, lCache, iResolver);
                iPluginCache.ActivateReplacement();
                iNextRefresh = null;
                if (iPeriod != 0)
                {
                    iNextRefresh = iPluginCache.Active.CreationTime + new TimeSpan(0, 0, (int)iPeriod, 0, 0);
                }
                iBrowseable.Update(lBrowseable);
            }
        }

        /// <summary>
        /// Runs the stylesheet on a document whose root is an empty plugin element, with no
        /// arguments and no resolver. The output is appended into a fresh document, which the
        /// constructor then queries for the plugin's settings.
        /// </summary>
        public XmlDocument GetPluginDetails()
        {
            StringBuilder lDoc = new StringBuilder();
            using (XmlWriter lWriter = XmlWriter.Create(lDoc))
            {
                lWriter.WriteStartDocument();
                lWriter.WriteStartElement("plugin");
                lWriter.WriteEndElement();
                lWriter.WriteEndDocument();
            }
            XmlDocument lDummy = new XmlDocument();
            lDummy.LoadXml(lDoc.ToString());
            XmlDocument lPlugin = new XmlDocument();
            using (XmlNodeReader lReader = new XmlNodeReader(lDummy))
            {
                using (XmlWriter lWriter = lPlugin.CreateNavigator().AppendChild())
                {
                    // The only input difference from Transform is the root element: plugin here,
                    // container there.
                    iXsl.Transform(lReader, null, lWriter);
                }
            }

            return lPlugin;
        }

        /// <summary>
        /// Returns the folder XML for one container path. With a cache, the key is the plugin id
        /// followed by the path: id "p1" and path "/news" give "p1/news". A cached entry that fails
        /// to parse is logged and returns null without running the stylesheet. A null cache always
        /// transforms and stores nothing.
        /// </summary>
        public XmlDocument Transform(string aPath, string aType, ICache aCache)
        {
            if (aCache != null)
            {
                string lCacheText = aCache.Read(iId + aPath);
                if (lCacheText != null)
                {
                    try
                    {
                        XmlDocument lCacheXml = new XmlDocument();
                        lCacheXml.LoadXml(lCacheText);
                        return lCacheXml;
                    }
                    catch (Exception)
                    {
                        Log.Write("xslt", "Xml error from {0} (type = {1}, cached)", aPath, aType);
                        return null;
                    }
                }
            }

            // The input document is a single container element whose text is the path; XmlWriter
            // escapes any markup characters in the path.
            StringBuilder lContent = new StringBuilder();
            using (XmlWriter lWriter = XmlWriter.Create(lContent))
            {
                lWriter.WriteStartDocument();
                lWriter.WriteElementString("container", aPath);
                lWriter.WriteEndDocument();
            }

            XmlDocument lDummy = new XmlDocument();
            lDummy.LoadXml(lContent.ToString());

            XmlDocument lFolder = new XmlDocument();

            // The resolver is chosen by container type, so documents loaded by the stylesheet go
            // through it. The extension object is registered under the namespace URI that the
            // stylesheet uses to call it.
            XmlResolver lResolver = iResolver.XmlResolver(aType);
            XsltArgumentList lArgs = new XsltArgumentList();
            XsltExtensionObject lObject = new XsltExtensionObject();
            lArgs.AddExtensionObject("urn:schemas-cyretro-org:xslt", lObject);

            // Any exception during the transform is logged and turned into a null result. Nothing
            // is cached in that case, so a later call tries the transform again.
            try
            {
                using (XmlNodeReader lReader = new XmlNodeReader(lDummy))
                {
                    using (XmlWriter lWriter = lFolder.CreateNavigator().AppendChild())
                    {
                        iXsl.Transform(lReader, lArgs, lWriter, lResolver);
                    }
                }
            }
            catch (Exception)
            {
                Log.Write("xslt", "Xml error from {0} (type = {1})", aPath, aType);
                return null;
            }
            if (aCache != null)
            {
                // Only successful output is stored, serialized as text, and it is read back by the
                // cache branch above.
                aCache.Write(iId + aPath, lFolder.OuterXml);
            }
            return lFolder;
        }


        public override string Name
        {
            get
            {
                return iName;
            }
        }

        public override uint Period
        {
            get
            {
                return iPeriod;
            }
        }

        public override string Description
        {
            get
            {
                return iDescription;
            }
        }

        public override string Link
        {
            get
            {
                return iLink;
            }
        }

        public override string Artwork
        {
            get
            {
                return iArtwork;
            }
        }
    }

    /// <summary>
    /// A fixed wrapper that forwards every call to whichever browseable was last passed to Update,
    /// so holders of the wrapper see the new tree on their next call.
    /// </summary>
    public class BrowseableGitUpdateable : IBrowseableGit
    {
        private IBrowseableGit iBrowseable;

        public BrowseableGitUpdateable(IBrowseableGit aBrowseable)
        {
            iBrowseable = aBrowseable;
        }

        public void Update(IBrowseableGit aBrowseable)
        {
            iBrowseable = aBrowseable;
        }

        // IBrowseableGit

        public IContainer Metadata(string aPath)
        {
            return iBrowseable.Metadata(aPath);
        }

        public IItem Metadata(string aPath, string aId)
        {
            return iBrowseable.Metadata(aPath, aId);
        }

        public IEnumerable<IItem> Children(string aPath)
        {
            return iBrowseable.Children(aPath);
        }
    }

    /// <summary>
    /// A placeholder that shows the plugin as a single empty container named with the plugin's name
    /// followed by a message in parentheses, for example "News (downloading)". Name, ids and
    /// artwork are captured at construction and do not follow later changes. It yields no items and
    /// an empty, non-null child list.
    /// </summary>
    public class BrowseableGitEmpty : IBrowseableGit
    {
        private IPlugin iPlugin;
        private string iArtwork;
        private string iMessage;
        private string iId;
        private string iParentId;
        private string iName;

        protected BrowseableGitEmpty(IPlugin aPlugin, string aMessage)
        {
            iPlugin = aPlugin;
            iArtwork = aPlugin.Artwork;
            iMessage = aMessage;
            iId = iPlugin.ContainerId;
            iParentId = iPlugin.ParentId;
            iName = iPlugin.Name + " (" + iMessage + ")";
        }

        // IBrowseableGit

        public IContainer Metadata(string aPath)
        {
            // Inactive plugins report no container.
            if (iPlugin.Active)
            {
                return new Container(iId, iParentId, iName, null, null, iArtwork);
            }
            return null;
        }

        public IItem Metadata(string aPath, string aId)
        {
            return null;
        }

        public IEnumerable<IItem> Children(string aPath)
        {
            return new List<IItem>();
        }
    }

    public class BrowseableGitDownloading : BrowseableGitEmpty
    {
        public BrowseableGitDownloading(IPlugin aPlugin) : base(aPlugin, "downloading") { }
    }

    public class BrowseableGitInitialising : BrowseableGitEmpty
    {
        public BrowseableGitInitialising(IPlugin aPlugin) : base(aPlugin, "initialising") { }
    }

    /// <summary>
    /// Browses a folder plugin's XML, listing its item elements as media and its other child
    /// elements as the metadata of its child plugins.
    /// </summary>
    public class BrowseableGitFolder : IBrowseableGit
    {
        private PluginFolder iPlugin;

        public BrowseableGitFolder(PluginFolder aPlugin)
        {
            iPlugin = aPlugin;
        }

        // IBrowseableGit

        public IContainer Metadata(string aPath)
        {
            if (iPlugin.Active)
            {
                return new Container(iPlugin.ContainerId, iPlugin.ParentId, iPlugin.Name, null, iPlugin.Description, iPlugin.Artwork);
            }
            return null;
        }

        public IItem Metadata(string aPath, string aId)
        {
            if (iPlugin.Active)
            {
                XPathNavigator lDocument = iPlugin.Xml.CreateNavigator();
                foreach (XPathNavigator lNode in lDocument.Select("/container/*"))
                {
                    if (lNode.Name == "item")
                    {
                        // An item's id is the hash of its inner XML, so the id changes whenever
                        // any of the item's content changes; lookup scans every item.
                        if (Extensions.Hash(lNode.InnerXml) == aId)
                        {
                            return GetMedia(lNode, aId);
                        }
                    }
                }
            }
            return null;
        }

        public IEnumerable<IItem> Children(string aPath)
        {
            if (iPlugin.Active)
            {
                List<IItem> lChildren = new List<IItem>();

                XPathNavigator lDocument = iPlugin.Xml.CreateNavigator();

                // Non-item elements are paired in document order with child plugins, and each one
                // takes the next plugin. Once the plugins run out, further non-item elements are
                // skipped. A plugin whose metadata is null, for example an inactive one, still
                // uses up its place in the pairing.
                var lPlugins = iPlugin.Plugins.GetEnumerator();

                foreach (XPathNavigator lNode in lDocument.Select("/container/*"))
                {
                    if (lNode.Name == "item")
                    {
                        lChildren.Add(GetMedia(lNode, Extensions.Hash(lNode.InnerXml)));
                        continue;
                    }
                    if (lPlugins.MoveNext())
                    {
                        IContainer lContainer = lPlugins.Current.Browseable.Metadata(null); 
                        if (lContainer != null)
                        {
                            lChildren.Add(lContainer);
                        }
                        continue;
                    }
                }

                return lChildren;
            }

            return null;
        }

        private IMedia GetMedia(XPathNavigator aNavigator, string aHash)
        {
            // For example, container id "f1" and hash "ab12" give the media id "f1#ab12".
            // Metadatum elements without a tag attribute are ignored.
            Media lMedia = new Media(iPlugin.ContainerId + "#" + aHash, iPlugin.ContainerId);
            foreach (XPathNavigator lNode in aNavigator.Select("metadatum"))
            {
                XPathNavigator lTag = lNode.SelectSingleNode("@tag");
                if (lTag != null)
                {
                    lMedia.Add(lTag.Value, lNode.Value.Trim());
                }
            }
            return lMedia;
        }
    }

    /// <summary>
    /// Builds the whole XslPath tree eagerly in the constructor, because each XslPath transforms
    /// its path and constructs its children. The tree is then flattened into a dictionary keyed by
    /// path for direct lookup.
    /// </summary>
    public class BrowseableGitXsl : IBrowseableGit
    {
        private PluginXsl iPlugin;
        private XslPath iRoot;
        private Dictionary<string, XslPath> iPaths;

        public BrowseableGitXsl(PluginXsl aPlugin, string aPath, string aType, ICache aCache, IResolver aResolver)
        {
            iPlugin = aPlugin;

            iPaths = new Dictionary<string, XslPath>();

            iRoot = new XslPath(iPlugin, null, aPath, aType, aCache, aResolver);

            Add(iRoot);
        }

        /// <summary>
        /// A repeated path makes Dictionary.Add throw. The exception is caught, so the first node
        /// with that path wins and the duplicate's descendants are not visited.
        /// </summary>
        void Add(XslPath aPath)
        {
            try
            {
                iPaths.Add(aPath.Path, aPath);
            }
            catch (ArgumentException)
            {
                return;
            }
            foreach (XslPath lPath in aPath.Paths)
            {
                Add(lPath);
            }
        }

        /// <summary>
        /// A null path means the root. For an unknown path, TryGetValue overwrites the result with
        /// null, so the lookup does not fall back to the root.
        /// </summary>
        XslPath GetPath(string aPath)
        {
            XslPath lPath = iRoot;
            if (aPath != null)
            {
                iPaths.TryGetValue(aPath, out lPath);
            }
            return lPath;
        }

        // IBrowseableGit

        public IContainer Metadata(string aPath)
        {
            if (iPlugin.Active)
            {
                XslPath lPath = GetPath(aPath);
                if (lPath != null)
                {
                    return lPath.Metadata();
                }
            }
            return null;
        }

        public IItem Metadata(string aPath, string aId)
        {
            if (iPlugin.Active)
            {
                XslPath lPath = GetPath(aPath);
                if (lPath != null)
                {
                    return lPath.Metadata(aId);
                }
            }
            return null;
        }

        public IEnumerable<IItem> Children(string aPath)
        {
            if (iPlugin.Active)
            {
                XslPath lPath = GetPath(aPath);
                if (lPath != null)
                {
                    return lPath.Children();
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One container in the XSL tree. The constructor runs the transform for its path, reads the
    /// container attributes, caches artwork, and recursively constructs a child node for each
    /// nested container element. Later queries transform again, which normally reads the cached
    /// XML.
    /// </summary>
    public class XslPath
    {
        private PluginXsl iPlugin;
        private XslPath iParent;
        private string iPath;
        private string iType;
        private ICache iCache;
        private IResolver iResolver;
        private List<XslPath> iPaths;

        private string iId;
        private string iParentId;
        private string iName;
        private string iArtist;
        private string iDescription;
        private string iArtwork;

        public XslPath(PluginXsl aPlugin, XslPath aParent, string aPath, string aType, ICache aCache, IResolver aResolver)
        {
            iPlugin = aPlugin;
            iParent = aParent;
            iPath = aPath;
            iType = aType;
            iCache = aCache;
            iResolver = aResolver;
            iPaths = new List<XslPath>();

            // The id is the plugin's container id with the path appended. The root's parent is the
            // plugin's parent; any other node's parent id is the container id plus the parent's
            // path.
            iId = iPlugin.ContainerId + iPath;

            if (iParent == null)
            {
                iParentId = iPlugin.ParentId;
            }
            else
            {
                iParentId = iPlugin.ContainerId + iParent.Path;
            }

            XmlDocument lDoc = iPlugin.Transform(iPath, iType, iCache);
            // When the transform fails, the node is named "Unavailable" and has no children,
            // artist, description or artwork.
            if (lDoc == null)
            {
                iName = "Unavailable";
            }
            else
            {
                XPathNavigator lContainer = lDoc.CreateNavigator();

                XPathNavigator lTitle = lContainer.SelectSingleNode("/container/@name");
                if (lTitle != null)
                {
                    iName = lTitle.Value;
                    // For html containers, HTML entities in the attribute are decoded, for example
                    // "&amp;" becomes "&".
                    if (iType == "html")
                    {
                        iName = HtmlAgilityPack.HtmlEntity.DeEntitize(iName);
                    }
                }

                XPathNavigator lArtist = lContainer.SelectSingleNode("/container/@artist");
                if (lArtist != null)
                {
                    iArtist = lArtist.Value;
                    if (iType == "html")
                    {
                        iArtist = HtmlAgilityPack.HtmlEntity.DeEntitize(iArtist);
                    }
                }

                XPathNavigator lDescription = lContainer.SelectSingleNode("/container/@description");
                if (lDescription != null)
                {
                    iDescription = lDescription.Value;
                    if (iType == "html")
                    {
                        iDescription = HtmlAgilityPack.HtmlEntity.DeEntitize(iDescription);
                    }
                }
                
                // Without an artwork attribute, a child inherits its parent's artwork, and the
                // root writes the plugin's artwork into the cache. This runs before any child is
                // constructed, so the parent's artwork is already set when a child copies it.
                XPathNavigator lArtwork = lContainer.SelectSingleNode("/container/@artwork");
                if (lArtwork == null)
                {
                    if (iParent != null)
                    {
                        iArtwork = iParent.iArtwork;
                    }
                    else
                    {
                        iArtwork = iCache.WriteImage(iPlugin.Artwork);
                    }
                }
                else
                {
                    iArtwork = iCache.WriteImage(lArtwork.Value.Trim());
                }

                // Each nested container element's trimmed text becomes a child path. Its type
                // comes only from its own type attribute, so html decoding is not inherited from
                // the parent.
                foreach (XPathNavigator lNode in lContainer.Select("/container/*"))
                {
                    if (lNode.Name == "container")
                    {
                        string lType = null;
                        XPathNavigator lTypeNode = lNode.SelectSingleNode("@type");
                        if (lTypeNode != null)
                        {
                            lType = lTypeNode.Value;
                        }
                        iPaths.Add(new XslPath(iPlugin, this, lNode.Value.Trim(), lType, iCache, iResolver));
                        continue;
                    }
                    if (lNode.Name == "item")
                    {
                        // Item artwork is written into the cache now, so GetMedia can later
                        // resolve it with GetImageUri.
                        XPathNavigator lMetadatum = lNode.SelectSingleNode("metadatum[@tag='a.artwork']");
                        if (lMetadatum != null)
                        {
                            iCache.WriteImage(lMetadatum.Value.Trim());
                        }
                    }
                }
            }
        }

        public string Path
        {
            get
            {
                return iPath;
            }
        }

        public IEnumerable<XslPath> Paths
        {
            get
            {
                return iPaths;
            }
        }

        public IContainer Metadata()
        {
            return new Container(iId, iParentId, iName, iArtist, iDescription, iArtwork);
        }

        public IItem Metadata(string aId)
        {
            // Transforms again rather than keeping the document; with a cache this reads the
            // stored XML.
            XmlDocument lDoc = iPlugin.Transform(iPath, iType, iCache);
            if (lDoc == null)
            {
                return null;
            }
            XPathNavigator lContainer = lDoc.CreateNavigator();

            foreach (XPathNavigator lNode in lContainer.Select("/container/*"))
            {
                if (lNode.Name == "item")
                {
                    if (Extensions.Hash(lNode.InnerXml) == aId)
                    {
                        return GetMedia(lNode, aId, iType, iArtwork);
                    }
                }
            }
            return null;
        }

        public IEnumerable<IItem> Children()
        {
            List<IItem> lChildren = new List<IItem>();
            
            XmlDocument lDoc = iPlugin.Transform(iPath, iType, iCache);
            if (lDoc != null)
            {
                XPathNavigator lContainer = lDoc.CreateNavigator();
                // Each non-item element takes the next child node. Children therefore line up only
                // while the document holds just items and containers, in the same order as when
                // the tree was built.
                var lPaths = iPaths.GetEnumerator();
                foreach (XPathNavigator lNode in lContainer.Select("/container/*"))
                {
                    if (lNode.Name == "item")
                    {
                        lChildren.Add(GetMedia(lNode, Extensions.Hash(lNode.InnerXml), iType, iArtwork));
                        continue;
                    }
                    if (lPaths.MoveNext())
                    {
                        lChildren.Add(lPaths.Current.Metadata());
                        continue;
                    }
                }
            }

            return lChildren;
        }

        /// <summary>
        /// Builds one media entry whose id is the container id, "#" and the item hash. For html
        /// containers only text tags are entity-decoded. For the a.artwork tag, an empty value, or
        /// one the cache has no image URI for, falls back to the container's artwork; otherwise the
        /// cached image URI is used.
        /// </summary>
        private IMedia GetMedia(XPathNavigator aNavigator, string aHash, string aType, string aArtwork)
        {
            Media lMedia = new Media(iId + "#" + aHash, iId);
            foreach (XPathNavigator lNode in aNavigator.Select("metadatum"))
            {
                XPathNavigator lTag = lNode.SelectSingleNode("@tag");
                if (lTag != null)
                {
                    string lName = lTag.Value;
                    string lValue = lNode.Value.Trim();
                    if (aType == "html")
                    {
                        if (Extensions.IsTextTag(lName))
                        {
                            lValue = HtmlAgilityPack.HtmlEntity.DeEntitize(lValue);
                        }
                    }
                    if (lName == "a.artwork")
                    {
                        if (lValue.Length == 0)
                        {
                            lValue = aArtwork;
                        }
                        else
                        {
                            lValue = iCache.GetImageUri(lValue);
                            if (lValue == null)
                            {
                                lValue = aArtwork;
                            }
                        }
                    }

                    lMedia.Add(lName, lValue);
                }
            }
            return lMedia;
        }
    }
}
