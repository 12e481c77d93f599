/*
 * Builds git repositories of plugin descriptions and checks how the server presents them. A
 * folder.xml describes a container; its folder and xsl elements name subfolders and XSL plugins,
 * and the XSL turns a downloaded XML or HTML document into items. The first test browses such a
 * repository over UPnP through TestServer, down to scaled artwork. The second drives a
 * BrowseableRoot by hand across a whole plugin life: fetch, refresh, routing of ids, a new commit,
 * disabling, and a restart that must read content back from the cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using CyreTro.MediaServer;
using LibGit2Sharp;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// An XSL plugin named aName whose container, of type aType, is the document at aUri; each of
    /// the document's aItems becomes an item with the given artwork.
    /// </summary>
    static string Xsl(string aName, string aType, string aUri, string aTitle, string aItems, string aArtwork)
    {
        // The /plugin template emits the plugin's own description with a period of 0. The
        // /container template loads aUri with document() into $d. aTitle goes into an attribute
        // value template and aItems into a select, so both are XPath expressions over $d. Each
        // selected node becomes an item titled with its text.
        return "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:template match=\"/plugin\"><plugin><name>" + aName + "</name><period>0</period><description>About " + aName + "</description><link>" + aUri + "</link><artwork>" + aArtwork + "</artwork><container type=\"" + aType + "\">" + aUri + "</container><enabled>true</enabled></plugin></xsl:template>"
            + "<xsl:template match=\"/container\"><xsl:variable name=\"d\" select=\"document(string(.))\"/><container name=\"{" + aTitle + "}\">"
            + "<xsl:for-each select=\"" + aItems + "\"><item><metadatum tag=\"a.title\"><xsl:value-of select=\".\"/></metadatum><metadatum tag=\"a.artwork\">" + aArtwork + "</metadatum></item></xsl:for-each>"
            + "</container></xsl:template></xsl:stylesheet>";
    }

    static string Folder(string aName, string aChildren)
    {
        // aChildren is raw markup: items, and folder or xsl elements that name other parts of the
        // repository.
        return "<container name=\"" + aName + "\" description=\"" + aName + " folder\">" + aChildren + "</container>";
    }

    static string Item(string aTitle)
    {
        // The artist is the title plus " artist", which the first test checks for the root item.
        return "<item><metadatum tag=\"a.title\">" + aTitle + "</metadatum><metadatum tag=\"a.artist\">" + aTitle + " artist</metadatum></item>";
    }

    static string Uri(string aPath)
    {
        // Inside this class the simple name Uri means this method, so the type has to be written
        // out as System.Uri.
        return new System.Uri(aPath).AbsoluteUri;
    }

    [Fact]
    public void BrowsesTheRepositorysFoldersAndPlugins()
    {
        // The repository folder sits beside the fresh user data folder, not inside it.
        string lFolder = TestServer.UseNewUserData() + "-repository";
        Directory.CreateDirectory(lFolder);
        string lArtwork = System.IO.Path.Combine(lFolder, "art.png");
        using (Bitmap lBitmap = new Bitmap(40, 20))
        {
            lBitmap.Save(lArtwork, ImageFormat.Png);
        }
        string lPage = System.IO.Path.Combine(lFolder, "page.html");
        // The page uses &eacute; and unclosed li tags, so it is not well-formed XML. The expected
        // titles show it must still be read as HTML, with its entities decoded.
        File.WriteAllText(lPage, "<html><body><h1>Caf&eacute; list</h1><ul><li>Caf&eacute; song<li>Rock &amp; roll</ul></body></html>");
        TestServer.PluginRepository lRepository = new TestServer.PluginRepository(System.IO.Path.Combine(lFolder, "git"));
        // The "empty" folder has no folder.xml and must not appear. So the root is expected to
        // show its own item, then Sub, then the page plugin's container.
        lRepository.Commit(new Dictionary<string, string>
        {
            { "folder.xml", Folder("Root", Item("Root item") + "<folder>sub</folder><folder>empty</folder><xsl>page</xsl>") },
            { "sub/folder.xml", Folder("Sub", Item("Sub item")) },
            { "empty/readme.txt", "a folder without folder.xml is skipped" },
            { "page.xsl", Xsl("Page", "html", Uri(lPage), "$d//h1", "$d//li", Uri(lArtwork)) },
        });

        using (TestServer lServer = new TestServer("Plugins", lRepository.Path))
        {
            XmlNamespaceManager lNs;
            // Plugin content arrives later than the folders, so this waits until the page's title
            // shows up among the root's children.
            TestServer.WaitFor(() => lServer.Browse("0", "BrowseDirectChildren", out lNs).InnerXml.Contains("Caf\u00e9 list"));

            // The root container is titled with the server's name, "Test Plugins".
            Assert.Equal("Test Plugins", lServer.Browse("0", "BrowseMetadata", out lNs).SelectSingleNode("d:container/dc:title", lNs).InnerText);
            XmlNode lRoot = lServer.Browse("0", "BrowseDirectChildren", out lNs);
            Assert.Equal(new[] { "Root item", "Sub", "Caf\u00e9 list" }, lRoot.SelectNodes("*/dc:title", lNs).Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("Root item artist", lRoot.SelectSingleNode("d:item/upnp:artist", lNs).InnerText);

            string lSub = lRoot.SelectNodes("d:container", lNs)[0].Attributes["id"].Value;
            Assert.Equal("Sub item", lServer.Browse(lSub, "BrowseDirectChildren", out lNs).SelectSingleNode("d:item/dc:title", lNs).InnerText);

            string lPlugin = lRoot.SelectNodes("d:container", lNs)[1].Attributes["id"].Value;
            // A plugin's container id is "/web/", then the plugin's file name, then its source
            // URI.
            Assert.Equal("/web/page" + Uri(lPage), lPlugin);
            XmlNode lItems = lServer.Browse(lPlugin, "BrowseDirectChildren", out lNs);
            Assert.Equal(new[] { "Caf\u00e9 song", "Rock & roll" }, lItems.SelectNodes("d:item/dc:title", lNs).Cast<XmlNode>().Select(n => n.InnerText));
            XmlNode lItem = lItems.SelectSingleNode("d:item", lNs);
            // Item ids extend their container's id after a "#", and they can be browsed directly,
            // as the next line checks.
            Assert.StartsWith(lPlugin + "#", lItem.Attributes["id"].Value);
            Assert.Equal("Caf\u00e9 song", lServer.Browse(lItem.Attributes["id"].Value, "BrowseMetadata", out lNs).SelectSingleNode("d:item/dc:title", lNs).InnerText);

            string lArt = lItem.SelectSingleNode("upnp:albumArtURI", lNs).InnerText;
            // Artwork is served from the device's resource path under "cache/" and the plugin's
            // name.
            Assert.StartsWith(CyreTro.Net.Device.DvDeviceHost.Uri + lServer.Udn + "/resource/cache/page/", lArt);
            using (WebClient lClient = new WebClient())
            {
                // Asking for size 10 instead of 0 scales the 40 by 20 image down to 10 by 5.
                byte[] lBytes = lClient.DownloadData(lArt.Replace("size=0", "size=10"));
                Assert.Equal("image/png", lClient.ResponseHeaders["Content-Type"]);
                using (Image lImage = Image.FromStream(new MemoryStream(lBytes)))
                {
                    Assert.Equal(new Size(10, 5), lImage.Size);
                }
            }
            Assert.True(Directory.Exists(System.IO.Path.Combine(lServer.Root, "Cache", "page", "Active")));
        }
    }

    static IEnumerable<string> Titles(IEnumerable<IItem> aItems)
    {
        // Same as Names in the iTunes tests: container names, and titles for media.
        return aItems.Select(i => i is IContainer ? ((IContainer)i).Name : ((IMedia)i).Metadata["a.title"]);
    }

    [Fact]
    public void PluginsAreRoutedRefreshedAndCarriedAcrossCommits()
    {
        string lRoot = TestServer.UseNewUserData();
        Directory.CreateDirectory(lRoot);
        Log.Initialise(lRoot, "Test", "Routing");
        string lFeed = System.IO.Path.Combine(lRoot, "feed.xml");
        string lFeed2 = System.IO.Path.Combine(lRoot, "feed2.xml");
        File.WriteAllText(lFeed, "<feed title='Feed'><entry>One</entry></feed>");
        File.WriteAllText(lFeed2, "<feed title='Feed2'><entry>Two</entry></feed>");
        TestServer.PluginRepository lRepository = new TestServer.PluginRepository(System.IO.Path.Combine(lRoot, "git"));
        Dictionary<string, string> lFiles = new Dictionary<string, string>
        {
            { "folder.xml", Folder("Root", "<xsl>feed</xsl><xsl>feed2</xsl><folder>sub</folder>") },
            { "sub/folder.xml", Folder("Sub", Item("Sub item")) },
            { "feed.xsl", Xsl("Feed", "xml", Uri(lFeed), "$d/feed/@title", "$d/feed/entry", "") },
            { "feed2.xsl", Xsl("Feed2", "xml", Uri(lFeed2), "$d/feed/@title", "$d/feed/entry", "") },
        };
        lRepository.Commit(lFiles);
        Presentation lPresentation = new Presentation(new PageMain());
        BrowseableRoot lBrowseable = new BrowseableRoot("Test Routing", new AdapterList(127).Adapter, lRoot, lRepository.Path, new TestServer.DeviceManager(), new TestServer.NetworkManager(), lPresentation);
        int lChanges = 0;
        // Counts ContentsChanged events so the test can check that refreshing raises them.
        lBrowseable.ContentsChanged += (s, e) => lChanges++;

        lBrowseable.Fetch();
        // Right after Fetch, the XSL plugins show as placeholders titled "(downloading)" until
        // they are refreshed.
        Assert.Equal(new[] { "Feed (downloading)", "Feed2 (downloading)", "Sub" }, Titles(lBrowseable.Children("0")));
        // The root and the XSL plugins are compared by id, and the folder plugin by its name.
        // Sub's id is read back later as the name of its cache folder.
        Assert.Equal(new[] { "0", "feed", "feed2", "Sub" }, lBrowseable.PluginList.Select(p => p.Id == "0" || p.Type == "xsl" ? p.Id : p.Name));
        // Each plugin's period is 0, so RefreshDue refreshes all of them here.
        lBrowseable.RefreshDue();
        Assert.Equal(new[] { "Feed", "Feed2", "Sub" }, Titles(lBrowseable.Children("0")));
        Assert.True(lChanges >= 2);

        // an id goes to the plugin with the longest container id that starts it
        string lContainer2 = "/web/feed2" + Uri(lFeed2);
        IMedia lItem = (IMedia)lBrowseable.Children(lContainer2).Single();
        Assert.Equal("Two", lItem.Metadata["a.title"]);
        Assert.Equal("Two", ((IMedia)lBrowseable.Metadata(lItem.Id)).Metadata["a.title"]);
        Assert.Equal("Feed2", ((IContainer)lBrowseable.Metadata(lContainer2)).Name);
        // "/web/feed2unknown" begins like feed2's id but is not started by it, so no plugin takes
        // it.
        Assert.Null(lBrowseable.Metadata("/web/feed2unknown"));
        Assert.Null(lBrowseable.Metadata("/nothing"));

        // a new commit: an unchanged plugin keeps its content, a changed one refreshes, a removed
        // one's cache is deleted
        string lSub = lBrowseable.PluginList.Single(p => p.Name == "Sub").Id;
        // feed.xsl itself is unchanged, so the new source title must not show until that plugin is
        // refreshed.
        File.WriteAllText(lFeed, "<feed title='Feed changed'><entry>One</entry></feed>");
        lFiles.Remove("sub/folder.xml");
        lFiles["folder.xml"] = Folder("Root", "<xsl>feed</xsl><xsl>feed2</xsl>");
        lFiles["feed2.xsl"] = Xsl("Feed2", "xml", Uri(lFeed2), "concat('New ', $d/feed/@title)", "$d/feed/entry", "");
        lRepository.Commit(lFiles);
        lBrowseable.Fetch();
        // The changed feed2.xsl shows its new title after Fetch alone, while the unchanged feed
        // keeps "Feed".
        Assert.Equal(new[] { "Feed", "New Feed2" }, Titles(lBrowseable.Children("0")));
        Assert.False(Directory.Exists(System.IO.Path.Combine(lRoot, "Cache", lSub)));

        // the page's refresh, and disabling
        lBrowseable.Refresh("feed");
        // Refresh("feed") only marks the plugin; it is this RefreshDue that reloads it and brings
        // in "Feed changed".
        lBrowseable.RefreshDue();
        Assert.Equal(new[] { "Feed changed", "New Feed2" }, Titles(lBrowseable.Children("0")));
        lBrowseable.SetEnabled("feed", false);
        lBrowseable.RefreshDue();
        // The disabled plugin leaves the root's children but stays in PluginList.
        Assert.Equal(new[] { "New Feed2" }, Titles(lBrowseable.Children("0")));
        Assert.False(lBrowseable.PluginList.Single(p => p.Id == "feed").Enabled);
        lBrowseable.Dispose();

        // after a restart, a plugin is read back from its cache, not from its source
        File.Delete(lFeed2);
        lBrowseable = new BrowseableRoot("Test Routing", new AdapterList(127).Adapter, lRoot, lRepository.Path, new TestServer.DeviceManager(), new TestServer.NetworkManager(), lPresentation);
        lBrowseable.Fetch();
        // Feed stays disabled across the restart. Feed2 shows an "(initialising)" placeholder
        // until RefreshDue loads it.
        Assert.Equal(new[] { "Feed2 (initialising)" }, Titles(lBrowseable.Children("0")));
        lBrowseable.RefreshDue();
        Assert.Equal(new[] { "New Feed2" }, Titles(lBrowseable.Children("0")));
        lBrowseable.Dispose();
        lPresentation.Dispose();
    }
}
