/*
 * Drives the settings page's xapp protocol over HTTP, as the page's script does. Open returns a
 * session id, send posts a name and value, and poll returns the session's waiting messages as
 * JSON. The test opens a session, checks the product and web apps state messages, sends a bad
 * adapter position, and then disables a plugin whose name holds characters that JSON and HTML
 * escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using Xunit;

public class PresentationTests
{
    /// <summary>
    /// A session of the settings page, driven over HTTP as the page's script drives it.
    /// </summary>
    class PageSession
    {
        string iUri;
        string iId;
        /// <summary>
        /// Messages already polled but not yet taken by Receive.
        /// </summary>
        List<XElement> iMessages = new List<XElement>();

        public PageSession(string aPageUri)
        {
            iUri = aPageUri;
            using (WebClient lClient = new WebClient())
            {
                // Open is an empty POST. Its JSON object's Session property is the id that later
                // calls send.
                iId = (string)Json(lClient.UploadData(iUri + "xapp/open", new byte[0])).Element("Session");
            }
        }

        public void Send(string aName, string aValue)
        {
            using (WebClient lClient = new WebClient())
            {
                // Name and value are sent form-encoded.
                lClient.UploadValues(iUri + "xapp/send?session=" + iId, new NameValueCollection { { "name", aName }, { "value", aValue } });
            }
        }

        /// <summary>
        /// Takes messages, fetching more as needed, until one named aName has a value that meets
        /// aCondition, within twenty seconds, and gives that value.
        /// </summary>
        public XElement Receive(string aName, Func<XElement, bool> aCondition)
        {
            DateTime lEnd = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < lEnd)
            {
                // Polls only when the queue is empty. The continue re-checks the deadline before
                // anything is taken.
                if (iMessages.Count == 0)
                {
                    using (WebClient lClient = new WebClient())
                    {
                        iMessages.AddRange(Json(lClient.DownloadData(iUri + "xapp/poll?session=" + iId)).Elements());
                    }
                    continue;
                }
                XElement lMessage = iMessages[0];
                iMessages.RemoveAt(0);
                // A message that does not match is dropped, so a later Receive can never see it.
                if ((string)lMessage.Element("Name") == aName && aCondition(lMessage.Element("Value")))
                {
                    return lMessage.Element("Value");
                }
            }
            throw new TimeoutException("no " + aName);
        }

        static XElement Json(byte[] aData)
        {
            // JsonReaderWriterFactory turns JSON into XML: an object's properties become child
            // elements and an array's entries become item elements.
            return XElement.Load(JsonReaderWriterFactory.CreateJsonReader(aData, XmlDictionaryReaderQuotas.Max));
        }
    }

    static XElement App(XElement aState, string aName)
    {
        // Finds the first app in a SetWebAppsState value whose Name equals aName, or null when
        // there is none.
        return aState.Element("Value").Elements().FirstOrDefault(a => (string)a.Element("Name") == aName);
    }

    [Fact]
    public void SessionGetsTheStateAndDisablesAPlugin()
    {
        TestServer.PluginRepository lRepository = new TestServer.PluginRepository(Path.Combine(Path.GetTempPath(), "mediaserver-git-" + Guid.NewGuid().ToString("N")));
        lRepository.Commit(new Dictionary<string, string>
        {
            { "folder.xml", "<container name=\"Root\"><folder>sub</folder></container>" },
            { "sub/folder.xml", "<container name=\"Sub &quot;one&quot; \\ &lt;b&gt;\"/>" },
        });

        using (TestServer lServer = new TestServer("Presentation", lRepository.Path))
        {
            PageSession lSession = new PageSession(lServer.Server.PresentationUri);
            string lName = "Sub \"one\" \\ <b>";

            // The page announces the product from the entry assembly's AssemblyProduct attribute,
            // or the assembly name when that attribute is missing.
            lSession.Receive("SetProduct", v => (string)v.Element("Product") == CyreTro.Xen.AssemblyInfo.Product);
            XElement lApp = App(lSession.Receive("SetWebAppsState", v => App(v, lName) != null), lName);
            Assert.True((bool)lApp.Element("Enabled"));

            // a position that names no adapter changes nothing and leaves the page working
            lSession.Send("adapter", "-1");
            // The message value is "!" plus the app's id, after which the test waits for that
            // app's Enabled to turn false.
            lSession.Send("plugin", "!" + (string)lApp.Element("Id"));

            lSession.Receive("SetWebAppsState", v => App(v, lName) != null && !(bool)App(v, lName).Element("Enabled"));
        }
    }
}
