/*
 * Drives the "main" page: it mirrors network adapter, plugin and iTunes state to client sessions
 * as JSON, and turns named messages from clients into calls on the managers passed to Init. Init
 * must run before any session activates, because it caches the adapter list, plugin list and
 * iTunes location and subscribes to the managers' change events. The event handlers refresh that
 * cache and broadcast an update through Send. OnActivated pushes a full snapshot to one new
 * session. A single Mutex serializes the event handlers, adapter selection and snapshots, but not
 * the iTunes and plugin message handlers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Xml;
using CyreTro.Net.Core;
using CyreTro.Xapp;

namespace CyreTro.MediaServer
{
    public class PageMain : Page
    {
        INetworkManager iNetworkManager;
        IPluginManager iPluginManager;
        IItunesManager iItunesManager;
        IDeviceManager iDeviceManager;
        /// <summary>
        /// Holds the last saved library location. The client's field may hold an unsaved edit, and
        /// the location handlers compare that edit against this value.
        /// </summary>
        string iTunesLocation;
        IAdapterList iAdapterList;
        IEnumerable<IWebApp> iPlugins;
        /// <summary>
        /// Holds the last playlist flag sent to clients. It starts true and changes only through
        /// SetPlaylists.
        /// </summary>
        bool iPlaylists;
        /// <summary>
        /// This mutex is unnamed, so it only coordinates threads in this process. Its owning thread
        /// can take it again, which matters if AdapterListChanged is raised on the same thread from
        /// inside SetSubnet.
        /// </summary>
        Mutex iMutex;

        public PageMain()
            : base("main", "main")
        {
            iPlaylists = true;
            iMutex = new Mutex();
        }

        /// <summary>
        /// Each manager's current value is cached before subscribing, so a session activated
        /// afterwards sees data even if no change event has fired yet. Calling Init again adds a
        /// second subscription to each event.
        /// </summary>
        internal void Init(INetworkManager aNetworkManager, IPluginManager aPluginManager, IItunesManager aItunesManager, IDeviceManager aDeviceManager)
        {
            iNetworkManager = aNetworkManager;
            iPluginManager = aPluginManager;
            iItunesManager = aItunesManager;
            iDeviceManager = aDeviceManager;

            iAdapterList = iNetworkManager.AdapterList;
            iNetworkManager.AdapterListChanged += AdapterListChanged;

            iPlugins = iPluginManager.PluginList;
            iPluginManager.PluginListChanged += EventPluginListChanged;
            iPluginManager.PluginStateChanged += EventPluginStateChanged;

            iTunesLocation = iItunesManager.Location;
            iItunesManager.StatusChanged += EventItunesStatusChanged;
        }

        /// <summary>
        /// Runs on whatever thread raises the manager event. It re-reads the list from the manager
        /// rather than using the sender, then sends the new adapter choices.
        /// </summary>
        void AdapterListChanged(object sender, EventArgs e)
        {
            iMutex.WaitOne();
            iAdapterList = iNetworkManager.AdapterList;
            Send("SetAdvancedAdapters", GetAdapters());
            iMutex.ReleaseMutex();
        }

        void EventPluginListChanged(object sender, EventArgs e)
        {
            iMutex.WaitOne();
            iPlugins = iPluginManager.PluginList;
            Send("SetWebApps", GetWebApps());
            iMutex.ReleaseMutex();
        }

        /// <summary>
        /// Only the state message is re-sent here, not the descriptive list. Building it also
        /// pushes plugin "0"'s enabled flag into the device manager.
        /// </summary>
        void EventPluginStateChanged(object sender, EventArgs e)
        {
            iMutex.WaitOne();
            iPlugins = iPluginManager.PluginList;
            Send("SetWebAppsState", GetWebAppsState());
            iMutex.ReleaseMutex();
        }

        void EventItunesStatusChanged(object sender, EventArgs e)
        {
            iMutex.WaitOne();
            Send("SetTunesState", GetTunesState());
            iMutex.ReleaseMutex();
        }

        JsonObject GetProduct()
        {
            JsonObject product = new JsonObject();

            product.Add("Product", new JsonValueString(CyreTro.Xen.AssemblyInfo.Product));
            product.Add("Version", new JsonValueString(CyreTro.Xen.AssemblyInfo.Version.VersionString()));

            return product;
        }

        /// <summary>
        /// Subnets and Adapters are paired by index, so both sequences must have the same order and
        /// length. Each entry is the subnet converted to an IPAddress, followed by the adapter text
        /// in parentheses.
        /// </summary>
        JsonObject GetAdapters()
        {
            JsonArray<JsonValueString> array = new JsonArray<JsonValueString>();

            int i;

            for (i = 0; i < iAdapterList.Subnets.Count(); i++)
            {
                array.Add(new JsonValueString(string.Format("{0} ({1})", new System.Net.IPAddress(iAdapterList.Subnets.ElementAt(i)), iAdapterList.Adapters.ElementAt(i))));
            }

            JsonObject adapters = new JsonObject();

            adapters.Add("Current", new JsonValueUint(iAdapterList.Current));
            adapters.Add("Adapters", array);

            return adapters;
        }

        /// <summary>
        /// Collects each plugin's descriptive fields under a Value key. The changing flags are sent
        /// separately by GetWebAppsState.
        /// </summary>
        JsonObject GetWebApps()
        {
            JsonArray<JsonObject> array = new JsonArray<JsonObject>();

            JsonObject app;

            foreach (IWebApp i in iPlugins)
            {
                app = new JsonObject();

                app.Add("Id", new JsonValueString(i.Id));
                app.Add("Name", new JsonValueString(i.Name));
                app.Add("Period", new JsonValueUint(i.Period));
                app.Add("Description", new JsonValueString(i.Description));
                app.Add("Link", new JsonValueString(i.Link));
                app.Add("Artwork", new JsonValueString(i.Artwork));
                app.Add("Type", new JsonValueString(i.Type));
                array.Add(app);
            }

            JsonObject apps = new JsonObject();

            apps.Add("Value", array);

            return apps;
        }

        /// <summary>
        /// Besides building JSON, this has a side effect: the plugin whose Id is "0" sets the
        /// device manager's WebPluginsEnabled. As a result, every broadcast or snapshot of plugin
        /// state also resynchronises that flag.
        /// </summary>
        JsonObject GetWebAppsState()
        {
            JsonArray<JsonObject> array = new JsonArray<JsonObject>();

            JsonObject app;

            foreach (IWebApp i in iPlugins)
            {
                if (i.Id == "0")
                {
                    iDeviceManager.WebPluginsEnabled = i.Enabled;
                }

                app = new JsonObject();

                app.Add("Id", new JsonValueString(i.Id));
                app.Add("Name", new JsonValueString(i.Name));
                app.Add("Enabled", new JsonValueBool(i.Enabled));
                app.Add("Active", new JsonValueBool(i.Active));
                app.Add("Dormant", new JsonValueBool(i.Dormant));
                app.Add("Type", new JsonValueString(i.Type));
                array.Add(app);
            }

            JsonObject apps = new JsonObject();

            apps.Add("Value", array);

            return apps;
        }

        /// <summary>
        /// Like GetWebAppsState, this writes to the device manager before reporting, so
        /// ItunesEnabled matches the iTunes manager each time state is sent.
        /// </summary>
        JsonObject GetTunesState()
        {
            iDeviceManager.ItunesEnabled = iItunesManager.Enabled;

            JsonObject tunes = new JsonObject();

            tunes.Add("Enabled", new JsonValueBool(iItunesManager.Enabled));
            tunes.Add("Refreshing", new JsonValueBool(iItunesManager.Refreshing));
            tunes.Add("LastScan", new JsonValueString(iItunesManager.LastScan));

            return tunes;
        }

        /// <summary>
        /// Each name is tested on its own and unknown names are ignored. Each handler decides how
        /// to treat unexpected values.
        /// </summary>
        protected override void OnReceive(Session aSession, string aName, string aValue)
        {
            if (aName == "plugin")
            {
                OnReceivePlugin(aValue);
            }

            if (aName == "playlists")
            {
                OnReceivePlaylists(aValue);
            }

            if (aName == "refresh")
            {
                OnReceiveRefresh(aValue);
            }

            if (aName == "tunes-enabled")
            {
                OnReceiveTunesEnabled(aValue);
            }

            if (aName == "tunes-refresh")
            {
                OnReceiveTunesRefresh();
            }

            if (aName == "tunes-location")
            {
                OnReceiveTunesLocation(aValue);
            }

            if (aName == "tunes-location-save")
            {
                OnReceiveTunesLocationSave(aValue);
            }

            if (aName == "tunes-location-revert")
            {
                OnReceiveTunesLocationRevert();
            }

            if (aName == "tunes-location-default")
            {
                OnReceiveTunesLocationDefault();
            }

            if (aName == "adapter")
            {
                OnReceiveAdapter(aValue);
            }
        }

        /// <summary>
        /// A leading "!" means disable: "!abc" disables plugin "abc", while "abc" enables it. Only
        /// one "!" is stripped.
        /// </summary>
        void OnReceivePlugin(string aValue)
        {
            bool enabled = true;
            string id = aValue;

            if (id.StartsWith("!"))
            {
                enabled = false;
                id = id.Substring(1);
            }

            iPluginManager.SetEnabled(id, enabled);
        }

        /// <summary>
        /// Only the exact strings "true" and "false" act. Any other value leaves both the device
        /// flag and the page state unchanged.
        /// </summary>
        void OnReceivePlaylists(string aValue)
        {
            if (aValue == "true")
            {
                iDeviceManager.PlaylistManagerDeviceEnabled = true;
                SetPlaylists(true);
            }
            else if (aValue == "false")
            {
                iDeviceManager.PlaylistManagerDeviceEnabled = false;
                SetPlaylists(false);
            }
        }

        void OnReceiveRefresh(string aValue)
        {
            iPluginManager.Refresh(aValue);
        }

        /// <summary>
        /// Both flags are set from the same exact "true" or "false" match, the device manager
        /// first. Any other value is ignored.
        /// </summary>
        void OnReceiveTunesEnabled(string aValue)
        {
            if (aValue == "true")
            {
                iDeviceManager.ItunesEnabled = true;
                iItunesManager.Enabled = true;
            }
            else if (aValue == "false")
            {
                iDeviceManager.ItunesEnabled = false;
                iItunesManager.Enabled = false;
            }
        }

        void OnReceiveTunesRefresh()
        {
            iItunesManager.Refresh();
        }

        /// <summary>
        /// Called while the user edits the location, and nothing is stored here. Save and Revert
        /// turn on when the value differs from the saved location, and Default turns on when it
        /// differs from the default. For example, typing the saved value back turns off Save and
        /// Revert, while Default stays on unless that value is also the default.
        /// </summary>
        void OnReceiveTunesLocation(string aValue)
        {
            Send("SetTunesLocationButtons", GetTunesLocationButtons(iTunesLocation != aValue, iTunesLocation != aValue, iItunesManager.DefaultLocation != aValue));
        }

        /// <summary>
        /// Stores the value both locally and in the iTunes manager. It then equals the saved
        /// location, so Save and Revert turn off.
        /// </summary>
        void OnReceiveTunesLocationSave(string aValue)
        {
            iTunesLocation = aValue;
            iItunesManager.Location = iTunesLocation;
            Send("SetTunesLocationButtons", GetTunesLocationButtons(false, false, aValue != iItunesManager.DefaultLocation));
        }

        /// <summary>
        /// Resends the saved location so the client drops its edit. The Default button shows
        /// whether that saved value differs from the default.
        /// </summary>
        void OnReceiveTunesLocationRevert()
        {
            Send("SetTunesLocation", iTunesLocation);
            Send("SetTunesLocationButtons", GetTunesLocationButtons(false, false, iTunesLocation != iItunesManager.DefaultLocation));
        }

        /// <summary>
        /// Only puts the default into the client's field; nothing is saved until a later save
        /// message. Save and Revert are therefore on exactly when the saved location differs from
        /// the default.
        /// </summary>
        void OnReceiveTunesLocationDefault()
        {
            Send("SetTunesLocation", iItunesManager.DefaultLocation);
            Send("SetTunesLocationButtons", GetTunesLocationButtons(iTunesLocation != iItunesManager.DefaultLocation, iTunesLocation != iItunesManager.DefaultLocation, false));
        }

        /// <summary>
        /// The value is an index into the cached subnet list. A non-numeric value or a negative
        /// index throws, and the empty catch discards the exception, while a too-large index fails
        /// the bounds check. In every case the selection is dropped without a message, and the
        /// mutex is still released.
        /// </summary>
        void OnReceiveAdapter(string aValue)
        {
            iMutex.WaitOne();
            try
            {
                int i = int.Parse(aValue);

                if (i < iAdapterList.Subnets.Count())
                {
                    // If SetSubnet raises AdapterListChanged on this thread, the handler's WaitOne
                    // succeeds even though iMutex is already held here, because a Mutex can be
                    // re-entered by its owner.
                    iNetworkManager.SetSubnet(iAdapterList.Subnets.ElementAt(i));
                }
            }
            catch
            {
            }
            iMutex.ReleaseMutex();
        }

        /// <summary>
        /// The three flags are nested under a Value key, the same shape GetWebApps and
        /// GetWebAppsState use.
        /// </summary>
        JsonObject GetTunesLocationButtons(bool aSave, bool aRevert, bool aDefault)
        {
            JsonObject buttons = new JsonObject();

            buttons.Add("Save", new JsonValueBool(aSave));
            buttons.Add("Revert", new JsonValueBool(aRevert));
            buttons.Add("Default", new JsonValueBool(aDefault));

            JsonObject value = new JsonObject();
            
            value.Add("Value", buttons);

            return value;
        }

        /// <summary>
        /// Sends only on an actual change, so repeating the current value produces no message.
        /// </summary>
        void SetPlaylists(bool aValue)
        {
            if (iPlaylists != aValue)
            {
                iPlaylists = aValue;
                Send("SetPlaylists", iPlaylists);
            }
        }

        /// <summary>
        /// Sends a full snapshot to the activating session only, not to all sessions. Holding
        /// iMutex stops a change handler from replacing the cached adapter or plugin data midway.
        /// Save and Revert start off because the client's field starts at the saved location.
        /// </summary>
        protected override void OnActivated(Session aSession)
        {
            iMutex.WaitOne();
            aSession.Send("SetProduct", GetProduct());
            aSession.Send("SetAdvancedAdapters", GetAdapters());
            aSession.Send("SetWebApps", GetWebApps());
            aSession.Send("SetWebAppsState", GetWebAppsState());
            aSession.Send("SetTunesState", GetTunesState());
            aSession.Send("SetPlaylists", iPlaylists);
            aSession.Send("SetTunesLocation", iTunesLocation);
            aSession.Send("SetTunesLocationButtons", GetTunesLocationButtons(false, false, iTunesLocation != iItunesManager.DefaultLocation));
            
            iMutex.ReleaseMutex();
        }

        protected override void OnDeactivated(Session aSession)
        {
        }
    }

    /// <summary>
    /// Logs each fetch, then resolves exactly as the base XmlUrlResolver does.
    /// </summary>
    public class DefaultXmlUrlResolver : XmlUrlResolver
    {
        public DefaultXmlUrlResolver()
            : base()
        {
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("resolver", "[DEFAULT] downloading {0}", absoluteUri.AbsoluteUri);
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }

    /// <summary>
    /// Fetches the resource and reparses it as HTML with HtmlAgilityPack, set to emit XML and fix
    /// nested tags. The result is returned as a UTF-8 MemoryStream, so XML readers can consume
    /// pages that are not well-formed XML.
    /// </summary>
    public class HapXmlUrlResolver : XmlUrlResolver
    {
        public HapXmlUrlResolver()
            : base()
        {
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("resolver", "[HAP] downloading {0}", absoluteUri.AbsoluteUri);
            
            object o = base.GetEntity(absoluteUri, role, ofObjectToReturn);

            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();

            doc.OptionDefaultStreamEncoding = System.Text.Encoding.UTF8;
            doc.OptionOutputAsXml = true;
            doc.OptionFixNestedTags = true;

            // The fetched stream is disposed after loading; only the regenerated markup is
            // returned.
            using (Stream s = o as Stream)
            {
                doc.Load(s);
            }

            // The document node's InnerHtml holds the whole reparsed document. The false argument
            // makes the returned stream read-only.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(doc.DocumentNode.InnerHtml), false);
        }
    }

    /// <summary>
    /// Reads the fetched resource fully as text, frees the underlying stream early, and returns the
    /// text re-encoded as UTF-8 in a read-only MemoryStream.
    /// </summary>
    public class TestXmlUrlResolver : XmlUrlResolver
    {
        public TestXmlUrlResolver()
            : base()
        {
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            Log.Write("resolver", "[TEST] downloading {0}", absoluteUri.AbsoluteUri);
            
            object o = base.GetEntity(absoluteUri, role, ofObjectToReturn);
            string s;
            // StreamReader takes the input encoding from a byte order mark and falls back to
            // UTF-8, before the text is re-encoded.
            using (StreamReader sr = new StreamReader(o as Stream))
            {
                s = sr.ReadToEnd();
            }

            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s), false);
        }
    }
}
