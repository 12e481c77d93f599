/*
 * Starts a Server the way the program does, but with its own XDG_DATA_HOME folder and a subnet
 * setting of 127. Helpers then act as a UPnP control point. Soap posts an envelope to this
 * device's control URL, Browse parses the DIDL-Lite out of a Browse reply, and WaitFor polls a
 * condition that may throw WebException while the server comes up. PluginRepository builds a local
 * git repository whose commits replace the whole set of plugin files. Dispose releases the Server
 * before the Presentation it was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using CyreTro.MediaServer;
using CyreTro.Net.Device;
using LibGit2Sharp;
using Xunit;

// The tests share the user data folder setting and the log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A Server started as the program starts it, on loopback, with a user data folder of its own.
/// </summary>
class TestServer : IDisposable
{
    /// <summary>
    /// Read straight after UseNewUserData, so it is this instance's fresh folder; udn.settings and
    /// the Log folder live under it.
    /// </summary>
    public string Root;
    public PageMain Page;
    public Presentation Presentation;
    public Server Server;

    public class DeviceManager : IDeviceManager
    {
        /// <summary>
        /// Every setter discards its value.
        /// </summary>
        public bool WebPluginsEnabled { set { } }
        public bool ItunesEnabled { set { } }
        public bool PlaylistManagerDeviceEnabled { set { } }
    }

    public class NetworkManager : INetworkManager
    {
        /// <summary>
        /// Returns a new list on each read, built with the same 127 that the constructor writes to
        /// subnet.settings.
        /// </summary>
        public IAdapterList AdapterList { get { return new AdapterList(127); } }
        public void SetSubnet(uint aSubnet) { }
        /// <summary>
        /// The accessors drop handlers, so AdapterListChanged never reaches a subscriber.
        /// </summary>
        public event EventHandler<EventArgs> AdapterListChanged { add { } remove { } }
    }

    /// <summary>
    /// A plugin repository in a new folder; each Commit writes the given files and removes the rest.
    /// </summary>
    public class PluginRepository
    {
        public string Path;

        public PluginRepository(string aPath)
        {
            Path = aPath;
            // Init creates an empty repository at the path; it has no commit until Commit is
            // called.
            LibGit2Sharp.Repository.Init(Path);
        }

        public void Commit(Dictionary<string, string> aFiles)
        {
            using (LibGit2Sharp.Repository lRepository = new LibGit2Sharp.Repository(Path))
            {
                // Tracked files are deleted first; the index paths are copied to a list before
                // deleting, and staging "*" then drops from the commit every file missing from
                // aFiles.
                foreach (string lFile in lRepository.Index.Select(e => e.Path).ToList())
                {
                    File.Delete(System.IO.Path.Combine(Path, lFile));
                }
                foreach (KeyValuePair<string, string> lFile in aFiles)
                {
                    string lFullName = System.IO.Path.Combine(Path, lFile.Key);
                    // A key may name a subfolder, such as "dir/file.xml", so its folder is created
                    // before writing.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lFullName));
                    File.WriteAllText(lFullName, lFile.Value);
                }
                Commands.Stage(lRepository, "*");
                Signature lSignature = new Signature("test", "test@localhost", DateTimeOffset.Now);
                lRepository.Commit("plugins", lSignature, lSignature);
            }
        }
    }

    public TestServer(string aModel, string aGitUri)
    {
        // This must run before UserDataPath is read, or Root would be the previous test's folder.
        UseNewUserData();
        Root = CyreTro.Xen.Environment.UserDataPath;
        Directory.CreateDirectory(Root);
        // The value written here matches the 127 that NetworkManager builds its adapter list with.
        File.WriteAllText(Path.Combine(Root, "subnet.settings"), "127");
        Page = new PageMain();
        Presentation = new Presentation(Page);
        Server = new Server(aGitUri, "Test", "http://localhost/", aModel, "http://localhost/model", Presentation, new IconInfo("icon.png", "image/png", 32, 32, 24));
    }

    /// <summary>
    /// Points the user data folder at a new temporary folder.
    /// </summary>
    public static string UseNewUserData()
    {
        // The "N" format gives 32 hex digits without hyphens, so every call yields a folder name
        // of its own.
        string lPath = Path.Combine(Path.GetTempPath(), "mediaserver-" + Guid.NewGuid().ToString("N"));
        // The variable is process-wide, which is why the assembly disables parallel tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", lPath);
        return lPath;
    }

    public string Udn
    {
        get
        {
            // Read on each access, not cached; the file exists only once the Server has written
            // it.
            return File.ReadAllText(Path.Combine(Root, "udn.settings"));
        }
    }

    /// <summary>
    /// Calls a ContentDirectory action; a UPnP fault throws a WebException.
    /// </summary>
    public XmlDocument Soap(string aService, string aAction, string aArguments)
    {
        // For example, "ContentDirectory" gives "urn:schemas-upnp-org:service:ContentDirectory:1".
        string lType = "urn:schemas-upnp-org:service:" + aService + ":1";
        // aArguments is pasted in unescaped, so callers escape any values themselves, as Browse
        // does for the id.
        string lBody = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + aAction + " xmlns:u=\"" + lType + "\">" + aArguments + "</u:" + aAction + "></s:Body></s:Envelope>";
        using (WebClient lClient = new WebClient())
        {
            lClient.Headers.Add("SOAPACTION", "\"" + lType + "#" + aAction + "\"");
            lClient.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");
            // The URL is DvDeviceHost.Uri, then the UDN, then "/ContentDirectory/control"; a
            // non-success status makes UploadData throw WebException, whose Response carries the
            // fault body.
            string lResponse = Encoding.UTF8.GetString(lClient.UploadData(DvDeviceHost.Uri + Udn + "/" + aService + "/control", Encoding.UTF8.GetBytes(lBody)));
            XmlDocument lDocument = new XmlDocument();
            lDocument.LoadXml(lResponse);
            return lDocument;
        }
    }

    /// <summary>
    /// The DIDL-Lite of a Browse, with a prefix "d" for its elements, "dc" and "upnp".
    /// </summary>
    public XmlNode Browse(string aId, string aFlag, out XmlNamespaceManager aNamespaces)
    {
        // RequestedCount 0 is passed so that the whole result is asked for.
        XmlDocument lResponse = Soap("ContentDirectory", "Browse", "<ObjectID>" + SecurityElement(aId) + "</ObjectID><BrowseFlag>" + aFlag + "</BrowseFlag><Filter>*</Filter><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount><SortCriteria></SortCriteria>");
        XmlDocument lDidl = new XmlDocument();
        // Result holds the DIDL-Lite as escaped text; InnerText unescapes it and it is parsed as a
        // second document.
        lDidl.LoadXml(lResponse.SelectSingleNode("//Result").InnerText);
        aNamespaces = new XmlNamespaceManager(lDidl.NameTable);
        aNamespaces.AddNamespace("d", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
        aNamespaces.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
        aNamespaces.AddNamespace("upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/");
        return lDidl.DocumentElement;
    }

    static string SecurityElement(string aText)
    {
        return System.Security.SecurityElement.Escape(aText);
    }

    /// <summary>
    /// Waits up to ten seconds for aCondition.
    /// </summary>
    public static void WaitFor(Func<bool> aCondition)
    {
        // After ten seconds the assertion fails with "timed out" instead of looping forever.
        DateTime lEnd = DateTime.Now.AddSeconds(10);
        while (!Try(aCondition))
        {
            Assert.True(DateTime.Now < lEnd, "timed out");
            // Polling every 100 milliseconds gives about a hundred tries.
            Thread.Sleep(100);
        }
    }

    static bool Try(Func<bool> aCondition)
    {
        try
        {
            // A WebException counts as "not yet"; any other exception propagates and fails the
            // test.
            return aCondition();
        }
        catch (WebException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Server.Dispose();
        Presentation.Dispose();
    }
}
