/*
 * Base class for the nodes of the plugin tree. It keeps the defining blob, the id, the parent, the
 * child list, and a plugin cache opened under the id; the cache's Enabled flag is the plugin's own
 * flag. Subclasses supply the name, the refresh behaviour and the browsing. A node with no parent
 * always gets id "0", and the container ids of its children derive from that.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using CyreTro.Git;
using CyreTro.Net.Device;

namespace CyreTro.MediaServer
{
    public abstract class Plugin : IPlugin
    {
        public abstract string Name { get; }
        public abstract uint Period { get; }
        public abstract string Description { get; }
        public abstract string Link { get; }
        public abstract string Artwork { get; }
        public abstract void InitialiseFrom(IPlugin aPlugin);
        public abstract void Refresh();
        public abstract DateTime? NextRefresh { get; set; }
        public abstract IBrowseableGit Browseable { get; }

        protected IBlob iBlob;
        protected string iId;
        protected IPersistor iPersistor;
        private IPlugin iParent;
        protected IResolver iResolver;
        protected IPluginCache iPluginCache;
        protected List<IPlugin> iPlugins;

        /// <summary>
        /// The cache is opened after the root override, so a root always uses the cache keyed "0"
        /// and aId is ignored for it.
        /// </summary>
        protected Plugin(IBlob aBlob, string aId, IPersistor aPersistor, IPlugin aParent, IResolver aResolver)
        {
            iBlob = aBlob;
            if (aParent == null)
            {
                iId = "0"; // root container is fixed as "0"
            }
            else
            {
                iId = aId;
            }
            iPersistor = aPersistor;
            iParent = aParent;
            iResolver = aResolver;
            iPluginCache = iPersistor.Create(iId);
            iPlugins = new List<IPlugin>();
            Log.Write("plugin", "Loading plugin {0}", iId);
        }

        protected void Add(IPlugin aPlugin)
        {
            iPlugins.Add(aPlugin);
        }

        /// <summary>
        /// Returns the blob's id; nothing is computed here.
        /// </summary>
        public string Hash
        {
            get
            {
                return iBlob.Id;
            }
        }

        public string Id
        {
            get
            {
                return iId;
            }
        }

        /// <summary>
        /// Children of the root get "0". Deeper nodes get the parent's ContainerId; for example, a
        /// plugin under folder "def" gets "/web/def".
        /// </summary>
        public string ParentId
        {
            get
            {
                if (iParent == null)
                {
                    return "0";
                }
                else
                {
                    return iParent.ContainerId;
                }
            }
        }

        /// <summary>
        /// The root is "0", and every other node is "/web/" followed by its id.
        /// </summary>
        public string ContainerId
        {
            get
            {
                if (iParent == null)
                {
                    return "0";
                }
                else
                {
                    return "/web/" + iId;
                }
            }
        }


        public IEnumerable<IPlugin> Plugins
        {
            get
            {
                return iPlugins;
            }
        }

        public bool Enabled
        {
            get
            {
                return iPluginCache.Enabled;
            }
            set
            {
                iPluginCache.Enabled = value;
            }
        }

        /// <summary>
        /// An enabled plugin is active unless its parent has id "0" and is disabled, with id
        /// "itunes" exempt; ancestors above the parent are not checked. A disabled plugin is active
        /// only when it is a root whose first child has id "itunes", in which case that child's
        /// Enabled is returned.
        /// </summary>
        public bool Active
        { 
            get
            {
                // a plugin is active if it has been enabled and if its parent is active
                if (iPluginCache.Enabled)
                {
                    if (iParent != null)
                    {
                        if (iParent.Id == "0")
                        {
                            // top-level container always active as parent of plugin folders and not user-configurable
                            // so don't get an opportunity to be enabled
                            if (!iParent.Enabled)
                            {
                                // itunes case doesn't apply 
                                if (iId != "itunes")
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    // if this is plugin is avilable, it is to be displayed in config and may
                    // need to appear to be active (if itunes in a window of change)
                    if (iParent == null)
                    {
                        if (iPlugins.Count > 0)
                        {
                            IPlugin lPlugin = iPlugins[0];
                            if (lPlugin.Id == "itunes")
                            {
                                return lPlugin.Enabled;
                            }
                        }
                    }
                }
                return false;
            }
        }
    }
}
