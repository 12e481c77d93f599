// Stand-in for the CyreTro.Xapp web framework of the settings page.
// A page's view is served over HTTP on 127.0.0.1; each open view holds a session: it opens it
// (POST <page>/xapp/open gives {"Session":"<id>"}), fetches its queued messages by long poll
// (GET <page>/xapp/poll?session=<id> gives [{"Name":..,"Value":..},..], 404 once the session is
// gone), posts its own (POST <page>/xapp/send?session=<id>, form fields name and value) and closes
// it (POST <page>/xapp/close?session=<id>). A session not polled for 30 s is removed.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using CyreTro.Net.Device;

namespace CyreTro.Xapp
{
    /// <summary>
    /// JsonValue and its subclasses write JSON, escaping quotes, backslashes, control characters
    /// and U+2028 and U+2029, and Message wraps a name and value in the envelope a view fetches.
    /// Framework.Serve, which WebServer calls on a thread per request, gives a page's exact path
    /// its index.html with the AddCss links and runs the session operations under its xapp/ folder.
    /// It reads any other path as a file under the root path. Page.Send queues one message on every
    /// session open on that page, and Take wakes on a new message or on Close. Every 5 s a timer
    /// closes expired sessions and calls OnDeactivated.
    /// </summary>
    public abstract class JsonValue
    {
        internal abstract void Write(StringBuilder aBuilder);

        internal static void WriteString(StringBuilder aBuilder, string aValue)
        {
            if (aValue == null)
            {
                aBuilder.Append("null");
                return;
            }

            aBuilder.Append('"');

            foreach (char lChar in aValue)
            {
                switch (lChar)
                {
                    case '"':
                        aBuilder.Append("\\\"");
                        break;
                    case '\\':
                        aBuilder.Append("\\\\");
                        break;
                    case '\n':
                        aBuilder.Append("\\n");
                        break;
                    case '\r':
                        aBuilder.Append("\\r");
                        break;
                    case '\t':
                        aBuilder.Append("\\t");
                        break;
                    default:
                        if (lChar < 0x20 || lChar == '\u2028' || lChar == '\u2029')
                        {
                            aBuilder.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)lChar);
                        }
                        else
                        {
                            aBuilder.Append(lChar);
                        }
                        break;
                }
            }

            aBuilder.Append('"');
        }

        /// <summary>
        /// The envelope a session fetches: {"Name":aName,"Value":aValue}.
        /// </summary>
        internal static string Message(string aName, JsonValue aValue)
        {
            StringBuilder lBuilder = new StringBuilder();

            lBuilder.Append("{\"Name\":");
            WriteString(lBuilder, aName);
            lBuilder.Append(",\"Value\":");
            aValue.Write(lBuilder);
            lBuilder.Append('}');

            return lBuilder.ToString();
        }
    }

    public class JsonValueString : JsonValue
    {
        private string iValue;

        public JsonValueString(string aValue)
        {
            iValue = aValue;
        }

        internal override void Write(StringBuilder aBuilder)
        {
            WriteString(aBuilder, iValue);
        }
    }

    public class JsonValueUint : JsonValue
    {
        private uint iValue;

        public JsonValueUint(uint aValue)
        {
            iValue = aValue;
        }

        internal override void Write(StringBuilder aBuilder)
        {
            aBuilder.Append(iValue.ToString(CultureInfo.InvariantCulture));
        }
    }

    public class JsonValueBool : JsonValue
    {
        private bool iValue;

        public JsonValueBool(bool aValue)
        {
            iValue = aValue;
        }

        internal override void Write(StringBuilder aBuilder)
        {
            aBuilder.Append(iValue ? "true" : "false");
        }
    }

    public class JsonObject : JsonValue
    {
        private List<KeyValuePair<string, JsonValue>> iMembers = new List<KeyValuePair<string, JsonValue>>();

        public void Add(string aName, JsonValue aValue)
        {
            iMembers.Add(new KeyValuePair<string, JsonValue>(aName, aValue));
        }

        internal override void Write(StringBuilder aBuilder)
        {
            aBuilder.Append('{');

            for (int i = 0; i < iMembers.Count; i++)
            {
                if (i > 0)
                {
                    aBuilder.Append(',');
                }

                WriteString(aBuilder, iMembers[i].Key);
                aBuilder.Append(':');
                iMembers[i].Value.Write(aBuilder);
            }

            aBuilder.Append('}');
        }
    }

    public class JsonArray<T> : JsonValue where T : JsonValue
    {
        private List<T> iItems = new List<T>();

        public void Add(T aValue)
        {
            iItems.Add(aValue);
        }

        internal override void Write(StringBuilder aBuilder)
        {
            aBuilder.Append('[');

            for (int i = 0; i < iItems.Count; i++)
            {
                if (i > 0)
                {
                    aBuilder.Append(',');
                }

                iItems[i].Write(aBuilder);
            }

            aBuilder.Append(']');
        }
    }

    /// <summary>
    /// One open view of a page. Messages sent to it wait in its queue until the view fetches them.
    /// </summary>
    public class Session
    {
        private object iLock = new object();
        private List<string> iQueue = new List<string>();
        private DateTime iLastSeen = DateTime.UtcNow;
        private bool iClosed;

        internal string Id { get; set; }

        internal Page Page { get; set; }

        public void Send(string aName, JsonValue aValue)
        {
            Queue(JsonValue.Message(aName, aValue));
        }

        public void Send(string aName, bool aValue)
        {
            Send(aName, new JsonValueBool(aValue));
        }

        public void Send(string aName, string aValue)
        {
            Send(aName, new JsonValueString(aValue));
        }

        internal void Queue(string aMessage)
        {
            lock (iLock)
            {
                if (!iClosed)
                {
                    iQueue.Add(aMessage);
                    Monitor.PulseAll(iLock);
                }
            }
        }

        /// <summary>
        /// Waits up to aTimeout ms for a message, then takes every queued one as a JSON array.
        /// </summary>
        internal string Take(int aTimeout)
        {
            lock (iLock)
            {
                iLastSeen = DateTime.UtcNow;

                if (iQueue.Count == 0 && !iClosed)
                {
                    Monitor.Wait(iLock, aTimeout);
                }

                string lMessages = "[" + string.Join(",", iQueue) + "]";

                iQueue.Clear();
                iLastSeen = DateTime.UtcNow;

                return lMessages;
            }
        }

        internal bool Expired(DateTime aNow, TimeSpan aTimeout)
        {
            lock (iLock)
            {
                return aNow - iLastSeen > aTimeout;
            }
        }

        internal void Close()
        {
            lock (iLock)
            {
                iClosed = true;
                iQueue.Clear();
                Monitor.PulseAll(iLock);
            }
        }
    }

    public abstract class Page
    {
        private string iUriPath;
        private string iViewId;
        private List<Session> iSessions = new List<Session>();

        protected Page(string aId, string aViewId)
        {
            iUriPath = aId + "/";
            iViewId = aViewId;
        }

        public string UriPath
        {
            get
            {
                return iUriPath;
            }
        }

        internal string ViewId
        {
            get
            {
                return iViewId;
            }
        }

        public void Send(string aName, JsonValue aValue)
        {
            string lMessage = JsonValue.Message(aName, aValue);
            List<Session> lSessions;

            lock (iSessions)
            {
                lSessions = new List<Session>(iSessions);
            }

            foreach (Session lSession in lSessions)
            {
                lSession.Queue(lMessage);
            }
        }

        public void Send(string aName, bool aValue)
        {
            Send(aName, new JsonValueBool(aValue));
        }

        public void Send(string aName, string aValue)
        {
            Send(aName, new JsonValueString(aValue));
        }

        protected virtual void OnReceive(Session aSession, string aName, string aValue)
        {
        }

        protected virtual void OnActivated(Session aSession)
        {
        }

        protected virtual void OnDeactivated(Session aSession)
        {
        }

        internal void Activate(Session aSession)
        {
            lock (iSessions)
            {
                iSessions.Add(aSession);
            }

            OnActivated(aSession);
        }

        internal void Deactivate(Session aSession)
        {
            lock (iSessions)
            {
                iSessions.Remove(aSession);
            }

            OnDeactivated(aSession);
        }

        internal void Receive(Session aSession, string aName, string aValue)
        {
            OnReceive(aSession, aName, aValue);
        }
    }

    public abstract class Framework : IDisposable
    {
        private const int kPollTimeout = 5000;
        private static readonly TimeSpan kSessionTimeout = TimeSpan.FromSeconds(30);

        private string iRootPath;
        private List<string> iCss = new List<string>();
        private List<Page> iPages = new List<Page>();
        private Dictionary<string, Session> iSessions = new Dictionary<string, Session>();
        private Timer iTimer;

        internal Framework(string aRootPath)
        {
            iRootPath = Path.GetFullPath(aRootPath);
            iTimer = new Timer(RemoveExpired, null, 5000, 5000);
        }

        internal abstract Session CreateSession();

        public void AddCss(string aPath)
        {
            iCss.Add(aPath);
        }

        public void AddPage(Page aPage)
        {
            lock (iPages)
            {
                iPages.Add(aPage);
            }
        }

        /// <summary>
        /// Writes the file aUriTail under the root path; writes nothing when there is none.
        /// </summary>
        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter)
        {
            string lMimeType;
            byte[] lData = ReadFile(aUriTail, out lMimeType);

            if (lData != null)
            {
                aWriter.WriteResourceBegin(lData.Length, lMimeType);
                aWriter.WriteResource(lData, lData.Length);
                aWriter.WriteResourceEnd();
            }
        }

        public void Dispose()
        {
            iTimer.Dispose();
        }

        private byte[] ReadFile(string aUriTail, out string aMimeType)
        {
            aMimeType = null;

            int lQuery = aUriTail.IndexOf('?');

            if (lQuery >= 0)
            {
                aUriTail = aUriTail.Substring(0, lQuery);
            }

            string lPath = Path.GetFullPath(Path.Combine(iRootPath, aUriTail));

            if (!lPath.StartsWith(iRootPath + Path.DirectorySeparatorChar) || !File.Exists(lPath))
            {
                return null;
            }

            aMimeType = MimeType(lPath);

            return File.ReadAllBytes(lPath);
        }

        private static string MimeType(string aPath)
        {
            switch (Path.GetExtension(aPath).ToLowerInvariant())
            {
                case ".html":
                case ".htm":
                    return "text/html; charset=utf-8";
                case ".css":
                    return "text/css; charset=utf-8";
                case ".js":
                    return "application/javascript; charset=utf-8";
                case ".json":
                    return "application/json";
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".svg":
                    return "image/svg+xml";
                case ".ico":
                    return "image/x-icon";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Answers one request of the web server: a page's view, its session protocol, or a file.
        /// </summary>
        internal void Serve(HttpListenerContext aContext)
        {
            string lPath = Uri.UnescapeDataString(aContext.Request.Url.AbsolutePath).TrimStart('/');
            List<Page> lPages;

            lock (iPages)
            {
                lPages = new List<Page>(iPages);
            }

            foreach (Page lPage in lPages)
            {
                if (lPath == lPage.UriPath)
                {
                    Respond(aContext, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(View(lPage)));
                    return;
                }

                if (lPath.StartsWith(lPage.UriPath + "xapp/"))
                {
                    ServeSession(aContext, lPage, lPath.Substring(lPage.UriPath.Length + 5));
                    return;
                }
            }

            string lMimeType;
            byte[] lData = ReadFile(lPath, out lMimeType);

            if (lData == null)
            {
                Respond(aContext, 404, null, null);
            }
            else
            {
                Respond(aContext, 200, lMimeType, lData);
            }
        }

        /// <summary>
        /// The page's index.html with a stylesheet link for each AddCss file put before its head ends.
        /// </summary>
        private string View(Page aPage)
        {
            string lHtml = File.ReadAllText(Path.Combine(Path.Combine(iRootPath, aPage.ViewId), "index.html"), Encoding.UTF8);
            StringBuilder lLinks = new StringBuilder();

            foreach (string lCss in iCss)
            {
                lLinks.AppendFormat("<link rel=\"stylesheet\" href=\"/{0}\">\n", HttpUtility.HtmlAttributeEncode(lCss));
            }

            int lHeadEnd = lHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

            return lHeadEnd < 0 ? lLinks + lHtml : lHtml.Insert(lHeadEnd, lLinks.ToString());
        }

        private void ServeSession(HttpListenerContext aContext, Page aPage, string aOperation)
        {
            if (aOperation == "open")
            {
                Session lNew = CreateSession();

                lNew.Id = Guid.NewGuid().ToString("N");
                lNew.Page = aPage;

                lock (iSessions)
                {
                    iSessions.Add(lNew.Id, lNew);
                }

                aPage.Activate(lNew);

                StringBuilder lBuilder = new StringBuilder("{\"Session\":");
                JsonValue.WriteString(lBuilder, lNew.Id);
                lBuilder.Append('}');
                Respond(aContext, 200, "application/json", Encoding.UTF8.GetBytes(lBuilder.ToString()));
                return;
            }

            Session lSession;
            string lId = aContext.Request.QueryString["session"] ?? string.Empty;

            lock (iSessions)
            {
                iSessions.TryGetValue(lId, out lSession);
            }

            if (lSession == null || lSession.Page != aPage)
            {
                Respond(aContext, 404, null, null);
                return;
            }

            if (aOperation == "poll")
            {
                Respond(aContext, 200, "application/json", Encoding.UTF8.GetBytes(lSession.Take(kPollTimeout)));
            }
            else if (aOperation == "send")
            {
                string lBody;

                using (StreamReader lReader = new StreamReader(aContext.Request.InputStream, Encoding.UTF8))
                {
                    lBody = lReader.ReadToEnd();
                }

                NameValueCollection lForm = HttpUtility.ParseQueryString(lBody);

                aPage.Receive(lSession, lForm["name"] ?? string.Empty, lForm["value"] ?? string.Empty);
                Respond(aContext, 204, null, null);
            }
            else if (aOperation == "close")
            {
                Remove(lSession);
                Respond(aContext, 204, null, null);
            }
            else
            {
                Respond(aContext, 404, null, null);
            }
        }

        private void Remove(Session aSession)
        {
            lock (iSessions)
            {
                if (!iSessions.Remove(aSession.Id))
                {
                    return;
                }
            }

            aSession.Close();
            aSession.Page.Deactivate(aSession);
        }

        private void RemoveExpired(object aState)
        {
            List<Session> lExpired = new List<Session>();
            DateTime lNow = DateTime.UtcNow;

            lock (iSessions)
            {
                foreach (Session lSession in iSessions.Values)
                {
                    if (lSession.Expired(lNow, kSessionTimeout))
                    {
                        lExpired.Add(lSession);
                    }
                }
            }

            foreach (Session lSession in lExpired)
            {
                try
                {
                    Remove(lSession);
                }
                catch (Exception)
                {
                    // A failing OnDeactivated must not end the timer thread, and so the program.
                }
            }
        }

        private static void Respond(HttpListenerContext aContext, int aStatus, string aMimeType, byte[] aBody)
        {
            HttpListenerResponse lResponse = aContext.Response;

            lResponse.StatusCode = aStatus;
            lResponse.Headers["Cache-Control"] = "no-store";

            if (aBody != null)
            {
                lResponse.ContentType = aMimeType;
                lResponse.ContentLength64 = aBody.Length;
                lResponse.OutputStream.Write(aBody, 0, aBody.Length);
            }

            lResponse.Close();
        }
    }

    public class Framework<T> : Framework where T : Session, new()
    {
        public Framework(string aRootPath)
            : base(aRootPath)
        {
        }

        internal override Session CreateSession()
        {
            return new T();
        }
    }

    /// <summary>
    /// HTTP server on 127.0.0.1 at a free port, answering each request on its own thread.
    /// </summary>
    public class WebServer : IDisposable
    {
        private Framework iFramework;
        private HttpListener iListener;
        private string iResourceUri;

        public WebServer(Framework aFramework)
        {
            iFramework = aFramework;

            TcpListener lProbe = new TcpListener(IPAddress.Loopback, 0);
            lProbe.Start();
            int lPort = ((IPEndPoint)lProbe.LocalEndpoint).Port;
            lProbe.Stop();

            iResourceUri = "http://127.0.0.1:" + lPort + "/";
            iListener = new HttpListener();
            iListener.Prefixes.Add(iResourceUri);
            iListener.Start();

            Thread lThread = new Thread(Run);
            lThread.IsBackground = true;
            lThread.Start();
        }

        public string ResourceUri
        {
            get
            {
                return iResourceUri;
            }
        }

        public void Dispose()
        {
            iListener.Close();
        }

        private void Run()
        {
            while (true)
            {
                HttpListenerContext lContext;

                try
                {
                    lContext = iListener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }

                Thread lThread = new Thread(Serve);
                lThread.IsBackground = true;
                lThread.Start(lContext);
            }
        }

        private void Serve(object aContext)
        {
            HttpListenerContext lContext = (HttpListenerContext)aContext;

            try
            {
                iFramework.Serve(lContext);
            }
            catch (Exception)
            {
                // The page's handler failed or the client went away: an exception on this thread
                // would end the program.
                try
                {
                    lContext.Response.StatusCode = 500;
                    lContext.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
