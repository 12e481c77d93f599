/*
 * Tests the UPnP side in two ways. End to end, a TestServer is found in the device host's listing
 * and browsed over SOAP, including the fault for an unknown id. Directly, UpnpBrowseable is fed a
 * FakeBrowseable and its DIDL-Lite output is parsed with the same prefixes that TestServer.Browse
 * uses. The paging theory checks start index, count and total against ten fixed children. The
 * field test checks how media attributes map onto DIDL-Lite elements and res attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using CyreTro.MediaServer;
using CyreTro.Net.Device;
using Xunit;

public class UpnpTests
{
    /// <summary>
    /// Ten containers "0".."9" under "0"; "t" is a track and "a" an album; nothing else exists.
    /// </summary>
    class FakeBrowseable : IBrowseable
    {
        public IItem Metadata(string aId)
        {
            // Any id other than "t" and "a" yields null, which the last assertion of
            // WritesTrackAndAlbumFields relies on.
            if (aId == "t")
            {
                Media lMedia = new Media("t", "0");
                lMedia.Add("a.title", "Title");
                lMedia.Add("a.author", "Author");
                lMedia.Add("a.uri", "http://host/t.mp3");
                lMedia.Add("a.codec", "mp3");
                // 3725 seconds is 3600 + 120 + 5, so the res duration is expected as "1:2:5".
                lMedia.Add("a.duration", "3725");
                // 320000 divided by 8 is 40000, the bitrate the res attribute is expected to
                // carry.
                lMedia.Add("a.bitrate", "320000");
                lMedia.Add("a.artwork", "/art.jpg");
                return lMedia;
            }
            return aId == "a" ? new Container("a", "0", "Album", "Artist", "About", null) : null;
        }

        public IEnumerable<IItem> Children(string aId)
        {
            // aId is ignored, so any container has the same ten children, ids "0" to "9".
            return Enumerable.Range(0, 10).Select(i => (IItem)new Container(i.ToString(), "0", "Name " + i, null, null, null));
        }

        public event EventHandler<EventArgs> ContentsChanged
        {
            add { }
            remove { }
        }
    }

    static XmlNamespaceManager Namespaces(XmlDocument aDocument)
    {
        XmlNamespaceManager lNamespaces = new XmlNamespaceManager(aDocument.NameTable);
        lNamespaces.AddNamespace("d", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
        lNamespaces.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
        lNamespaces.AddNamespace("upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/");
        return lNamespaces;
    }

    /// <summary>
    /// True when GET / of the device host lists a device of that friendly name.
    /// </summary>
    internal static bool Listed(string aFriendlyName)
    {
        using (WebClient lClient = new WebClient())
        {
            // GET / returns device description URIs, one per line; empty entries are dropped so a
            // trailing newline gives no empty URI.
            foreach (string lUri in lClient.DownloadString(DvDeviceHost.Uri).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Matches the exact friendlyName element, so a longer name that only contains
                // aFriendlyName does not count.
                if (lClient.DownloadString(lUri).Contains("<friendlyName>" + aFriendlyName + "</friendlyName>"))
                {
                    return true;
                }
            }
        }
        return false;
    }

    [Fact]
    public void BrowsesOverSoapAndFaultsOnAnUnknownId()
    {
        using (TestServer lServer = new TestServer("Upnp", "file:///nonexistent"))
        {
            lServer.Server.WebPluginsEnabled = true;
            // The listed friendly name is "Test", the model, then the machine name in brackets.
            Assert.True(Listed("Test Upnp [" + Environment.MachineName + "]"));

            XmlNamespaceManager lNamespaces;
            XmlNode lDidl = lServer.Browse("0", "BrowseMetadata", out lNamespaces);
            // The root container's title carries no machine name suffix.
            Assert.Equal("Test Upnp", lDidl.SelectSingleNode("d:container[@id='0']/dc:title", lNamespaces).InnerText);

            // The server answers with status 500, so WebClient throws and the fault is read from
            // the response stream.
            WebException lError = Assert.Throws<WebException>(() => lServer.Browse("unknown", "BrowseMetadata", out lNamespaces));
            HttpWebResponse lResponse = (HttpWebResponse)lError.Response;
            Assert.Equal(HttpStatusCode.InternalServerError, lResponse.StatusCode);
            XmlDocument lFault = new XmlDocument();
            lFault.Load(lResponse.GetResponseStream());
            // errorCode is looked up in the UPnP control namespace, since the fault detail lives
            // there.
            Assert.Equal("501", lFault.GetElementsByTagName("errorCode", "urn:schemas-upnp-org:control-1-0")[0].InnerText);
        }
    }

    /// <summary>
    /// Traced on ten children: index 4 with count 3 gives 4 5 6; count 0 gives everything from the
    /// index, 4 to 9; index 12 is past the end and gives nothing, with the total still 10.
    /// </summary>
    [Theory]
    [InlineData(0u, 0u, "0 1 2 3 4 5 6 7 8 9")]
    [InlineData(4u, 3u, "4 5 6")]
    [InlineData(4u, 0u, "4 5 6 7 8 9")]
    [InlineData(12u, 5u, "")]
    public void PagesChildren(uint aIndex, uint aCount, string aIds)
    {
        UpnpBrowseable lBrowseable = new UpnpBrowseable("udn", new FakeBrowseable());
        uint lTotal;
        uint lReturned;
        uint lUpdateId;
        XmlDocument lDidl = new XmlDocument();
        lDidl.LoadXml(lBrowseable.Children("0", aIndex, aCount, out lTotal, out lReturned, out lUpdateId, "http://root/"));

        string[] lIds = lDidl.SelectNodes("/d:DIDL-Lite/d:container/@id", Namespaces(lDidl)).Cast<XmlNode>().Select(aNode => aNode.Value).ToArray();
        Assert.Equal(aIds, String.Join(" ", lIds));
        // Returned must equal the number of containers actually written, never the count asked
        // for.
        Assert.Equal((uint)lIds.Length, lReturned);
        Assert.Equal(10u, lTotal);
    }

    [Fact]
    public void WritesTrackAndAlbumFields()
    {
        UpnpBrowseable lBrowseable = new UpnpBrowseable("udn", new FakeBrowseable());
        uint lUpdateId;
        XmlDocument lDidl = new XmlDocument();
        lDidl.LoadXml(lBrowseable.Metadata("t", out lUpdateId, "http://root/"));
        XmlNamespaceManager lNamespaces = Namespaces(lDidl);

        XmlNode lItem = lDidl.SelectSingleNode("/d:DIDL-Lite/d:item[@id='t'][@parentID='0']", lNamespaces);
        Assert.Equal("object.item.audioItem.musicTrack", lItem.SelectSingleNode("upnp:class", lNamespaces).InnerText);
        Assert.Equal("Title", lItem.SelectSingleNode("dc:title", lNamespaces).InnerText);
        Assert.Equal("Author", lItem.SelectSingleNode("upnp:artist", lNamespaces).InnerText);
        Assert.Equal("http://root/art.jpg", lItem.SelectSingleNode("upnp:albumArtURI", lNamespaces).InnerText);
        XmlElement lRes = (XmlElement)lItem.SelectSingleNode("d:res", lNamespaces);
        Assert.Equal("http://host/t.mp3", lRes.InnerText);
        // Codec "mp3" is expected as MIME type audio/x-mpeg in protocolInfo.
        Assert.Equal("http-get:*:audio/x-mpeg:*", lRes.GetAttribute("protocolInfo"));
        Assert.Equal("1:2:5", lRes.GetAttribute("duration"));
        Assert.Equal("40000", lRes.GetAttribute("bitrate"));

        lDidl.LoadXml(lBrowseable.Metadata("a", out lUpdateId, "http://root/"));
        XmlNode lAlbum = lDidl.SelectSingleNode("/d:DIDL-Lite/d:container[@id='a']", lNamespaces);
        Assert.Equal("object.container.music.musicAlbum", lAlbum.SelectSingleNode("upnp:class", lNamespaces).InnerText);
        Assert.Equal("Artist", lAlbum.SelectSingleNode("upnp:artist", lNamespaces).InnerText);
        // An unknown id gives null rather than an empty DIDL-Lite document.
        Assert.Null(lBrowseable.Metadata("unknown", out lUpdateId, "http://root/"));
    }
}
