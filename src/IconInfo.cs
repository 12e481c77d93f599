/*
 * Holds one icon's mime type, pixel size, depth and location, and turns them into an icon element
 * whose children are mimetype, width, height, depth and url, in that order. Only the url child
 * depends on the mutable PresentationUrl; the other values are fixed at construction.
 */
using System;
using System.Xml;
using System.Net.Sockets;
using CyreTro.Net.Core;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer
{
    public class IconInfo
    {
        public IconInfo(string aIconUri, string aMimetype, uint aWidth, uint aHeight, uint aDepth)
        {
            IconUri = aIconUri;
            Mimetype = aMimetype;
            Width = aWidth;
            Height = aHeight;
            Depth = aDepth;
        }

        /// <summary>
        /// This can be set after construction, so Xml uses whatever value is present when it is
        /// read.
        /// </summary>
        public string PresentationUrl { get; set; }

        public string IconUri { get; private set; }
        public string Mimetype { get; private set; }
        public uint Width { get; private set; }
        public uint Height { get; private set; }
        public uint Depth { get; private set; }

        public string Xml
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlElement icon = doc.CreateElement("icon");

                doc.AppendChild(icon);

                XmlElement mimetype = doc.CreateElement("mimetype");
                mimetype.InnerText = Mimetype;
                icon.AppendChild(mimetype);

                XmlElement width = doc.CreateElement("width");
                width.InnerText = Width.ToString();
                icon.AppendChild(width);

                XmlElement height = doc.CreateElement("height");
                height.InnerText = Height.ToString();
                icon.AppendChild(height);

                XmlElement depth = doc.CreateElement("depth");
                depth.InnerText = Depth.ToString();
                icon.AppendChild(depth);

                XmlElement url = doc.CreateElement("url");

                // A null PresentationUrl leaves the url as IconUri alone. Otherwise the two
                // strings are joined with no separator added, so a PresentationUrl of "base/" and
                // an IconUri of "icon.png" give "base/icon.png".
                if (PresentationUrl == null)
                {
                    url.InnerText = IconUri;
                }
                else
                {
                    url.InnerText = String.Format("{0}{1}", PresentationUrl, IconUri);
                }

                icon.AppendChild(url);

                // The document has no declaration node, so the result is only the icon element's
                // markup.
                return doc.OuterXml;
            }
        }
    }
}
