/*
 * Turns the items of an IBrowseable into DIDL-Lite XML strings for the ContentDirectory Browse
 * action. Metadata serializes one object and Children serializes a page of an object's children,
 * both through WriteItem. WriteItem writes either a container with title, class, description and
 * artwork, or a music track with tags from its metadata dictionary and a res element for its URI.
 * Server-relative artwork paths are joined onto the root the caller passes. An update counter,
 * raised under a mutex on each ContentsChanged from the source, is returned with every result, and
 * the event is then forwarded to listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;

namespace CyreTro.MediaServer
{
    class UpnpBrowseable : IUpnpBrowseable
    {
        /// <summary>
        /// These are the DIDL-Lite, Dublin Core, UPnP and DLNA namespaces, used for the root
        /// element and for the dc, upnp and dlna prefixes.
        /// </summary>
        const string kNsDefault = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        const string kNsDc = "http://purl.org/dc/elements/1.1/";
        const string kNsUpnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        const string kNsDlna = "urn:schemas-dlna-org:metadata-1-0/";
        string iUdn;
        IBrowseable iBrowseable;
        /// <summary>
        /// UTF-8 without a byte-order mark, so the XML decoded back into a string does not start
        /// with a BOM character.
        /// </summary>
        UTF8Encoding iEncoding;
        /// <summary>
        /// Counts content changes since construction; it is incremented under iMutex and copied
        /// under it into each Browse result.
        /// </summary>
        uint iUpdateId;
        Mutex iMutex;

        public UpnpBrowseable(string aUdn, IBrowseable aBrowseable)
        {
            iUdn = aUdn;
            iBrowseable = aBrowseable;
            iEncoding = new UTF8Encoding(false);
            iUpdateId = 0;
            iMutex = new Mutex();
            iBrowseable.ContentsChanged += EventBrowseableContentsChanged;
        }

        public uint UpdateId
        {
            get
            {
                return iUpdateId;
            }
        }

        /// <summary>
        /// Bumps the counter before forwarding the event, so a listener such as
        /// ServiceContentDirectory that reads UpdateId in its handler sees the new value.
        /// </summary>
        void EventBrowseableContentsChanged(object sender, EventArgs e)
        {
            iMutex.WaitOne();
            iUpdateId++;
            iMutex.ReleaseMutex();
            if(ContentsChanged != null)
                ContentsChanged(this, e);
        }

        XmlWriterSettings CreateWriterSettings()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // Two-space indentation with "\n" line ends gives the same output layout on every
            // platform.
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.Encoding = iEncoding;
            settings.NewLineChars = "\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            settings.NewLineOnAttributes = false;
            return settings;
        }

        public string Metadata(string aId, out uint aUpdateId, string aRoot)
        {
            iMutex.WaitOne();
            // The update ID is taken before the source is queried, so content that changes during
            // the request shows up as a newer ID on the next call.
            aUpdateId = iUpdateId;
            iMutex.ReleaseMutex();

            IItem item = iBrowseable.Metadata(aId);
            // An unknown id yields null rather than XML; ServiceContentDirectory turns that into
            // an action error.
            if(item == null)
                return null;
            
            MemoryStream outStream = new MemoryStream();
            XmlWriterSettings settings = CreateWriterSettings();
            XmlWriter xml = XmlWriter.Create(outStream, settings);

            xml.WriteStartElement("DIDL-Lite", kNsDefault);
            if(item != null)
                WriteItem(item, xml, aRoot);
            xml.WriteEndElement();

            xml.Close();
            // The writer must be closed first so that every buffered byte is flushed into the
            // stream before it is copied out.
            byte[] metadataData = outStream.ToArray();
            string metadata = iEncoding.GetString(metadataData);
            outStream.Close();
            return metadata;
        }

        public string Children(string aId, uint aIndex, uint aCount, out uint aTotal, out uint aReturned, out uint aUpdateId, string aRoot)
        {
            iMutex.WaitOne();
            aUpdateId = iUpdateId;
            iMutex.ReleaseMutex();
            
            IEnumerable<IItem> children = iBrowseable.Children(aId);
            // A null child list is treated as empty: both totals are zero and the result is an
            // empty DIDL-Lite element.
            if(children == null)
            {
                aTotal = 0;
                aReturned = 0;
            }
            else
            {
                // The total is the full child count, whatever the paging.
                aTotal = (uint)children.Count();
                // Index 0 with count 0 returns everything; otherwise the list is paged. With 10
                // children, index 8 and count 5, skipping 8 leaves 2 and the count is cut to 2, so
                // 2 are returned and the total stays 10.
                if(aCount != 0 || aIndex != 0)
                {
                    int index = (int)aIndex;
                    int count = (int)aCount;
                    if(index < children.Count())
                    {
                        children = children.Skip<IItem>(index);
                        // A count of zero means all remaining children after the index.
                        if(count == 0 || count > children.Count())
                        {
                            count = children.Count();
                        }
                        children = children.Take<IItem>(count);
                    }
                    else
                    {
                        // An index at or past the end gives an empty page; index 12 of 10 children
                        // is one example.
                        children = children.Take<IItem>(0);
                    }
                }
                // The children sequence is enumerated again here and in the loop below, so the
                // source must yield the same sequence each time.
                aReturned = (uint)children.Count();
            }

            MemoryStream outStream = new MemoryStream();
            XmlWriterSettings settings = CreateWriterSettings();
            XmlWriter xml = XmlWriter.Create(outStream, settings);

            // The root element is written even when no children are returned.
            xml.WriteStartElement("DIDL-Lite", kNsDefault);
            if(children != null)
                foreach(IItem child in children)
                    WriteItem(child, xml, aRoot);
            xml.WriteEndElement();

            xml.Close();
            byte[] metadataData = outStream.ToArray();
            string metadata = iEncoding.GetString(metadataData);
            outStream.Close();
            return metadata;
        }

        public event EventHandler<EventArgs> ContentsChanged;

        string ResolveUri(string aUri, string aRoot)
        {
            if(aUri.StartsWith("/"))
                return aRoot + aUri.Substring(1);
            else
                return aUri;
        }

        void WriteItem(IItem aItem, XmlWriter aWriter, string aRoot)
        {
            // Anything that is not an IContainer is written as a music track through IMedia, so
            // every item passed in must implement one of the two interfaces.
            if(aItem is IContainer)
            {
                // a container
                IContainer container = aItem as IContainer;
                aWriter.WriteStartElement("container", kNsDefault);
                aWriter.WriteStartAttribute("id");
                aWriter.WriteString(container.Id);
                aWriter.WriteEndAttribute();
                aWriter.WriteStartAttribute("parentID");
                aWriter.WriteString(container.ParentId);
                aWriter.WriteEndAttribute();
                aWriter.WriteStartAttribute("restricted");
                aWriter.WriteString("true");
                aWriter.WriteEndAttribute();

                aWriter.WriteStartElement("dc", "title", kNsDc);
                aWriter.WriteString(container.Name);
                aWriter.WriteEndElement();

                // Every object carries the udn string given to the constructor.
                aWriter.WriteStartElement("upnp", "udn", kNsUpnp);
                aWriter.WriteString(iUdn);
                aWriter.WriteEndElement();

                // A non-null Artist is what makes a container an album; otherwise it is a plain
                // container with no artist element.
                if(container.Artist != null)
                {
                    // an album
                    aWriter.WriteStartElement("upnp", "class", kNsUpnp);
                    aWriter.WriteString("object.container.music.musicAlbum");
                    aWriter.WriteEndElement();

                    aWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    aWriter.WriteString(container.Artist);
                    aWriter.WriteEndElement();
                }
                else
                {
                    aWriter.WriteStartElement("upnp", "class", kNsUpnp);
                    aWriter.WriteString("object.container");
                    aWriter.WriteEndElement();
                }

                aWriter.WriteStartElement("upnp", "description", kNsUpnp);
                aWriter.WriteString(container.Description);
                aWriter.WriteEndElement();

                string artwork = container.Artwork;
                // Artwork is optional; when present, it is tagged with the DLNA JPEG_TN profile.
                if(artwork != null)
                {
                    artwork = ResolveUri(artwork, aRoot);
                    if(artwork != null)
                    {
                        aWriter.WriteStartElement("upnp", "albumArtURI", kNsUpnp);
                        aWriter.WriteStartAttribute("dlna", "profileID", kNsDlna);
                        aWriter.WriteString("JPEG_TN");
                        aWriter.WriteEndAttribute();
                        aWriter.WriteString(artwork);
                        aWriter.WriteEndElement();
                    }
                }
            }
            else
            {
                // an item
                IMedia media = aItem as IMedia;
                aWriter.WriteStartElement("item", kNsDefault);
                aWriter.WriteStartAttribute("id");
                aWriter.WriteString(media.Id);
                aWriter.WriteEndAttribute();
                aWriter.WriteStartAttribute("parentID");
                aWriter.WriteString(media.ParentId);
                aWriter.WriteEndAttribute();
                aWriter.WriteStartAttribute("restricted");
                aWriter.WriteString("true");
                aWriter.WriteEndAttribute();
                
                aWriter.WriteStartElement("upnp", "class", kNsUpnp);
                aWriter.WriteString("object.item.audioItem.musicTrack");
                aWriter.WriteEndElement();

                // Each metadata key is optional, and its element is written only when the key
                // exists.
                if(media.Metadata.ContainsKey("a.title"))
                {
                    aWriter.WriteStartElement("dc", "title", kNsDc);
                    aWriter.WriteString(media.Metadata["a.title"]);
                    aWriter.WriteEndElement();
                }

                aWriter.WriteStartElement("upnp", "udn", kNsUpnp);
                aWriter.WriteString(iUdn);
                aWriter.WriteEndElement();

                // a.artist takes priority and a.author is used only when a.artist is absent, so at
                // most one plain artist element is written.
                if(media.Metadata.ContainsKey("a.artist"))
                {
                    aWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.artist"]);
                    aWriter.WriteEndElement();
                }
                else if(media.Metadata.ContainsKey("a.author"))
                {
                    aWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.author"]);
                    aWriter.WriteEndElement();
                }

                // The composer and the album artist become extra artist elements, told apart by
                // their role attribute.
                if(media.Metadata.ContainsKey("a.composer"))
                {
                    aWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    aWriter.WriteStartAttribute("role");
                    aWriter.WriteString("composer");
                    aWriter.WriteEndAttribute();
                    aWriter.WriteString(media.Metadata["a.composer"]);
                    aWriter.WriteEndElement();
                }

                if(media.Metadata.ContainsKey("a.albumartist"))
                {
                    aWriter.WriteStartElement("upnp", "artist", kNsUpnp);
                    aWriter.WriteStartAttribute("role");
                    aWriter.WriteString("albumartist");
                    aWriter.WriteEndAttribute();
                    aWriter.WriteString(media.Metadata["a.albumartist"]);
                    aWriter.WriteEndElement();
                }

                // Album falls back to a.book in the same way that artist falls back to a.author.
                if(media.Metadata.ContainsKey("a.album"))
                {
                    aWriter.WriteStartElement("upnp", "album", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.album"]);
                    aWriter.WriteEndElement();
                }
                else if(media.Metadata.ContainsKey("a.book"))
                {
                    aWriter.WriteStartElement("upnp", "album", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.book"]);
                    aWriter.WriteEndElement();
                }

                if(media.Metadata.ContainsKey("a.genre"))
                {
                    aWriter.WriteStartElement("upnp", "genre", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.genre"]);
                    aWriter.WriteEndElement();
                }

                string artwork = null;
                if(media.Metadata.ContainsKey("a.artwork"))
                {
                    artwork = media.Metadata["a.artwork"];
                    if(artwork != null)
                    {
                        artwork = ResolveUri(artwork, aRoot);
                        if(artwork != null)
                        {
                            aWriter.WriteStartElement("upnp", "albumArtURI", kNsUpnp);
                            aWriter.WriteStartAttribute("dlna", "profileID", kNsDlna);
                            aWriter.WriteString("JPEG_TN");
                            aWriter.WriteEndAttribute();
                            aWriter.WriteString(artwork);
                            aWriter.WriteEndElement();
                        }
                    }
                }

                if(media.Metadata.ContainsKey("a.description"))
                {
                    aWriter.WriteStartElement("upnp", "description", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.description"]);
                    aWriter.WriteEndElement();
                }

                if(media.Metadata.ContainsKey("a.track"))
                {
                    aWriter.WriteStartElement("upnp", "originalTrackNumber", kNsUpnp);
                    aWriter.WriteString(media.Metadata["a.track"]);
                    aWriter.WriteEndElement();
                }

                // Without a.uri no res element is written, so the track has no playable resource
                // in the output.
                if(media.Metadata.ContainsKey("a.uri"))
                {
                    string uri = media.Metadata["a.uri"];
                    aWriter.WriteStartElement("res", kNsDefault);

                    if(media.Metadata.ContainsKey("a.channels"))
                    {
                        aWriter.WriteStartAttribute("channels");
                        aWriter.WriteString(media.Metadata["a.channels"]);
                        aWriter.WriteEndAttribute();
                    }

                    uint br;
                    if(media.Metadata.ContainsKey("a.bitrate"))
                    {
                        // A non-numeric bitrate is skipped; a numeric one is divided by 8, so
                        // 320000 is written as 40000.
                        if(uint.TryParse(media.Metadata["a.bitrate"], out br))
                        {
                            br /= 8;
                            aWriter.WriteStartAttribute("bitrate");
                            aWriter.WriteString(br.ToString());
                            aWriter.WriteEndAttribute();
                        }
                    }

                    uint d;
                    if(media.Metadata.ContainsKey("a.duration"))
                    {
                        // Seconds become hours:minutes:seconds without zero padding: 245 gives
                        // "0:4:5" and 3725 gives "1:2:5".
                        if(uint.TryParse(media.Metadata["a.duration"], out d))
                        {
                            TimeSpan duration = new TimeSpan(0,0,(int)d);
                            string dur = duration.Hours + ":" + duration.Minutes + ":" + duration.Seconds;
                            aWriter.WriteStartAttribute("duration");
                            aWriter.WriteString(dur);
                            aWriter.WriteEndAttribute();
                        }
                    }

                    // Known codecs map to a MIME type, and unknown or missing codecs keep the
                    // wildcard. The result is "http-get:*:*:*" in that case, against
                    // "http-get:*:audio/x-mpeg:*" for mp3.
                    string protocolInfo = "*";
                    if(media.Metadata.ContainsKey("a.codec"))
                    {
                        switch(media.Metadata["a.codec"])
                        {
                        case "mp3":
                            protocolInfo = "audio/x-mpeg";
                            break;
                        case "wma":
                            protocolInfo = "audio/x-ms-wma";
                            break;
                        case "aac":
                        // aac and alac share the same MIME type.
                        case "alac":
                            protocolInfo = "audio/x-m4a";
                            break;
                        case "aiff":
                            protocolInfo = "audio/x-aiff";
                            break;
                        case "wav":
                            protocolInfo = "audio/x-wav";
                            break;
                        }
                    }
                    aWriter.WriteStartAttribute("protocolInfo");
                    aWriter.WriteString("http-get:*:" + protocolInfo + ":*");
                    aWriter.WriteEndAttribute();
                    aWriter.WriteString(uri);
                    aWriter.WriteEndElement();
                }
            }
            // Closes whichever container or item element was opened above.
            aWriter.WriteEndElement();
        }
    }
}
