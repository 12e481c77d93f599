/*
 * Hosts the server's web presentation. A framework rooted at the "presentation" folder under the
 * application path gets one stylesheet and the main page and is served by a web server. Resource
 * requests are forwarded unchanged to the framework.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CyreTro.Net.Device;
using CyreTro.Xapp;

namespace CyreTro.MediaServer
{
    public class Presentation : IDisposable, IResourceManager
    {
        private PageMain iPage;
        private WebServer iWebServer;
        private Framework<SessionMain> iFramework;

        public Presentation(PageMain aPage)
        {
            string lAppPath = CyreTro.Xen.Environment.AppPath;
            string lRootPath = Path.Combine(lAppPath, "presentation");

            iFramework = new Framework<SessionMain>(lRootPath);
            iFramework.AddCss("main/index.css");

            iPage = aPage;
            iFramework.AddPage(iPage);

            // The web server is created last, after the page and stylesheet are registered.
            iWebServer = new WebServer(iFramework);
        }

        internal PageMain PageMain
        {
            get
            {
                return iPage;
            }
        }

        /// <summary>
        /// Joins the server's resource URI with the page's path.
        /// </summary>
        public string PresentationUri
        {
            get
            {
                return iWebServer.ResourceUri + iPage.UriPath;
            }
        }


        // IDisposable

        public void Dispose()
        {
            // Disposes the framework first, then the web server.
            iFramework.Dispose();
            iWebServer.Dispose();
        }

        // IResourceManager

        public void WriteResource(string aUri, uint aIpAddress, List<String> aLanguageList, IResourceWriter aResourceWriter)
        {
            iFramework.WriteResource(aUri, aIpAddress, aLanguageList, aResourceWriter);
        }
    }

    internal class SessionMain : Session
    {
    }
}
