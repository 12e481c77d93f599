/*
 * Builds a folder node from a folder.xml blob in a git tree. The constructor reads the name,
 * artwork and description attributes of the root container element. For each child element it
 * creates a nested PluginFolder for "folder" or a PluginXsl for "xsl", so the whole subtree is
 * built recursively during construction. Folders have no link, a period of 0 and no refresh
 * schedule, and they are browsed through a BrowseableGitFolder.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using CyreTro.Git;

namespace CyreTro.MediaServer
{
    public class PluginFolder : Plugin
    {
        private ITree iTree;
        private string iName;
        private string iArtwork;
        private string iDescription;
        private XmlDocument iXml;
        private BrowseableGitFolder iBrowseable;

        /// <summary>
        /// The blob id becomes the plugin id, so the folder's cache directory is named after it.
        /// </summary>
        public PluginFolder(
            IBlob aBlob,
            IPersistor aPersistor,
            IPlugin aParent,
            IResolver aResolverManager,
            ITree aTree) :
            base(aBlob, aBlob.Id, aPersistor, aParent, aResolverManager)
        {
            iTree = aTree;
            iXml = new XmlDocument();
            using (StreamReader reader = new StreamReader(new MemoryStream(iBlob.Contents)))
            {
                iXml.LoadXml(reader.ReadToEnd());
            }
            XPathNavigator lNavigator = iXml.CreateNavigator();
            // A missing name attribute makes SelectSingleNode return null, and the constructor
            // throws. Artwork and description are optional and stay null when absent.
            iName = lNavigator.SelectSingleNode("/container/@name").Value.Trim();
            XPathNavigator lArtwork = lNavigator.SelectSingleNode("/container/@artwork");
            if (lArtwork != null)
            {
                iArtwork = lArtwork.Value.Trim();
            }
            XPathNavigator lDescription = lNavigator.SelectSingleNode("/container/@description");
            if (lDescription != null)
            {
                iDescription = lDescription.Value.Trim();
            }
            // Children are added in document order, and elements other than folder and xsl are
            // ignored.
            foreach (XPathNavigator node in lNavigator.Select("/container/*"))
            {
                if (node.Name == "folder")
                {
                    // A sub-folder entry missing from the tree, or one without folder.xml, is
                    // skipped.
                    ITree lFolder = iTree.GetFolder(node.Value.Trim());
                    if (lFolder != null)
                    {
                        IBlob lBlob = lFolder.GetBlob("folder.xml");
                        if (lBlob != null)
                        {
                            Add(new PluginFolder(lBlob, iPersistor, this, iResolver, lFolder));
                        }
                    }
                }
                if (node.Name == "xsl")
                {
                    // The element text names a file "<name>.xsl" in this folder's tree, and the
                    // bare name becomes the plugin id. Construction errors are swallowed, so a
                    // broken stylesheet plugin is simply left out.
                    string lName = node.Value.Trim();
                    IBlob lBlob = iTree.GetBlob(lName + ".xsl");
                    if (lBlob != null)
                    {
                        try
                        {
                            Add(new PluginXsl(lBlob, lName, iPersistor, this, iResolver));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Setting Enabled writes plugin.settings, so later runs see HasSettings true and keep
            // a user's choice, including a disable.
            if (!iPluginCache.HasSettings)
            {
                // if no settings, plugin is first time so set enabled
                Enabled = true;
            }

            // Created last, after all children have been added.
            iBrowseable = new BrowseableGitFolder(this);
        }

        public override IBrowseableGit Browseable
        {
            get
            {
                return iBrowseable;
            }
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
                return 0;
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
                return null;
            }
        }

        public override string Artwork
        {
            get
            {
                return iArtwork;
            }
        }

        public override void InitialiseFrom(IPlugin aPlugin)
        {
        }

        public override void Refresh()
        {
        }

        public override DateTime? NextRefresh
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public XmlDocument Xml
        {
            get
            {
                return iXml;
            }
        }
    }
}
