// Stand-in for the UPnP stack's device host (CyreTro.Net.Device): one HTTP server per process, on
// the current adapter's address at a free port, publishing the enabled devices without SSDP:
//   GET  /                              the enabled devices' description URLs, one a line
//   GET  /{udn}/device.xml              the device description
//   GET  /{udn}/{service}/scpd.xml      the service's actions
//   POST /{udn}/{service}/control       SOAP control (an ActionError is UPnP error 501)
//   GET  /{udn}/resource/{tail}         the device's IResourceManager (query string kept in tail)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace CyreTro.Net.Device
{
    public static class DvDeviceHost
    {
        const string kNsSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        static object iLock = new object();
        static int iUsers;
        static HttpListener iListener;
        static uint iAddress;
        static string iUri;
        static List<DvDevice> iDevices = new List<DvDevice>();

        /// <summary>
        /// Where the device host listens, e.g. "http://127.0.0.1:PORT/"; null while stopped.
        /// </summary>
        public static string Uri
        {
            get
            {
                lock (iLock)
                {
                    return iUri;
                }
            }
        }

        internal static void Start(uint aAddress)
        {
            lock (iLock)
            {
                iUsers++;

                if (iUsers == 1)
                {
                    Listen(aAddress);
                }
            }
        }

        internal static void Move(uint aAddress)
        {
            lock (iLock)
            {
                if (iListener != null && aAddress != iAddress)
                {
                    iListener.Close();
                    Listen(aAddress);
                }
            }
        }

        internal static void Stop()
        {
            lock (iLock)
            {
                iUsers--;

                if (iUsers == 0)
                {
                    iListener.Close();
                    iListener = null;
                    iUri = null;
                }
            }
        }

        internal static void Add(DvDevice aDevice)
        {
            lock (iLock)
            {
                if (!iDevices.Contains(aDevice))
                {
                    iDevices.Add(aDevice);
                }
            }
        }

        internal static void Remove(DvDevice aDevice)
        {
            lock (iLock)
            {
                iDevices.Remove(aDevice);
            }
        }

        static void Listen(uint aAddress)
        {
            IPAddress lAddress = new IPAddress((long)aAddress);
            TcpListener lProbe = new TcpListener(lAddress, 0);
            lProbe.Start();
            int lPort = ((IPEndPoint)lProbe.LocalEndpoint).Port;
            lProbe.Stop();

            string lUri = "http://" + lAddress + ":" + lPort + "/";
            HttpListener lListener = new HttpListener();
            lListener.Prefixes.Add(lUri);
            lListener.Start();

            iListener = lListener;
            iAddress = aAddress;
            iUri = lUri;
            Console.WriteLine("Device host: " + lUri);

            Thread lThread = new Thread(() => Serve(lListener));
            lThread.IsBackground = true;
            lThread.Start();
        }

        static void Serve(HttpListener aListener)
        {
            while (true)
            {
                HttpListenerContext lContext;

                try
                {
                    lContext = aListener.GetContext();
                }
                catch
                {
                    // closed
                    return;
                }

                ThreadPool.QueueUserWorkItem(aState => Handle(lContext));
            }
        }

        static void Handle(HttpListenerContext aContext)
        {
            HttpListenerResponse lResponse = aContext.Response;

            try
            {
                string lPath = aContext.Request.RawUrl;

                if (lPath == "/")
                {
                    WriteDeviceList(lResponse);
                    return;
                }

                string[] lParts = lPath.Substring(1).Split(new char[] { '/' }, 2);
                DvDevice lDevice = Find(lParts[0]);

                if (lDevice == null || lParts.Length < 2)
                {
                    lResponse.StatusCode = 404;
                }
                else if (lParts[1].StartsWith("resource/"))
                {
                    WriteResource(aContext, lDevice, lParts[1].Substring("resource/".Length));
                }
                else
                {
                    string[] lRest = lParts[1].Split('?')[0].Split('/');
                    DvProvider lProvider = lRest.Length == 2 ? lDevice.Provider(lRest[0]) : null;

                    if (lRest.Length == 1 && lRest[0] == "device.xml")
                    {
                        WriteXml(lResponse, 200, lDevice.WriteDescription);
                    }
                    else if (lProvider != null && lRest[1] == "scpd.xml")
                    {
                        WriteXml(lResponse, 200, lProvider.WriteScpd);
                    }
                    else if (lProvider != null && lRest[1] == "control" && aContext.Request.HttpMethod == "POST")
                    {
                        Control(aContext, lDevice, lProvider);
                    }
                    else
                    {
                        lResponse.StatusCode = 404;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Device host: " + e.Message);

                try
                {
                    lResponse.StatusCode = 500;
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    lResponse.Close();
                }
                catch
                {
                }
            }
        }

        static DvDevice Find(string aUdn)
        {
            lock (iLock)
            {
                return iDevices.Find(aDevice => aDevice.Udn == aUdn);
            }
        }

        static void WriteDeviceList(HttpListenerResponse aResponse)
        {
            StringBuilder lText = new StringBuilder();

            lock (iLock)
            {
                foreach (DvDevice lDevice in iDevices)
                {
                    lText.Append(iUri + lDevice.Udn + "/device.xml\n");
                }
            }

            Write(aResponse, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(lText.ToString()));
        }

        static void WriteResource(HttpListenerContext aContext, DvDevice aDevice, string aTail)
        {
            List<string> lLanguages = new List<string>();

            foreach (string lLanguage in aContext.Request.UserLanguages ?? new string[0])
            {
                lLanguages.Add(lLanguage.Split(';')[0].Trim());
            }

            ResourceWriter lWriter = new ResourceWriter(aContext.Response);
            aDevice.ResourceManager.WriteResource(aTail, iAddress, lLanguages, lWriter);

            if (!lWriter.Begun)
            {
                aContext.Response.StatusCode = 404;
            }
        }

        /// <summary>
        /// Calls the enabled action named by the SOAP body's first element with its child elements
        /// as arguments. Faults: 401 unknown action, 402 missing or malformed argument, 501 the
        /// action failed.
        /// </summary>
        static void Control(HttpListenerContext aContext, DvDevice aDevice, DvProvider aProvider)
        {
            XmlDocument lRequest = new XmlDocument();
            lRequest.Load(aContext.Request.InputStream);

            XmlElement lActionElement = null;

            foreach (XmlNode lNode in lRequest.GetElementsByTagName("Body", kNsSoap)[0].ChildNodes)
            {
                if (lNode is XmlElement)
                {
                    lActionElement = (XmlElement)lNode;
                    break;
                }
            }

            string lName = lActionElement.LocalName;
            DvProvider.DvAction lAction = aProvider.Action(lName);

            if (lAction == null)
            {
                WriteFault(aContext.Response, 401, "Invalid Action");
                return;
            }

            Dictionary<string, string> lArgs = new Dictionary<string, string>();

            foreach (XmlNode lNode in lActionElement.ChildNodes)
            {
                if (lNode is XmlElement)
                {
                    lArgs[lNode.LocalName] = lNode.InnerText;
                }
            }

            string[] lValues;

            try
            {
                lValues = lAction.Handler(new Invocation(Uri + aDevice.Udn + "/resource/"), lArgs);
            }
            catch (FormatException)
            {
                WriteFault(aContext.Response, 402, "Invalid Args");
                return;
            }
            catch (OverflowException)
            {
                WriteFault(aContext.Response, 402, "Invalid Args");
                return;
            }
            catch (KeyNotFoundException)
            {
                WriteFault(aContext.Response, 402, "Invalid Args");
                return;
            }
            catch (Exception)
            {
                WriteFault(aContext.Response, 501, "Action Failed");
                return;
            }

            WriteXml(aContext.Response, 200, aWriter =>
            {
                WriteEnvelopeStart(aWriter);
                aWriter.WriteStartElement("u", lName + "Response", aProvider.ServiceType);

                for (int i = 0; i < lValues.Length; i++)
                {
                    aWriter.WriteElementString(lAction.Out[i], lValues[i] ?? String.Empty);
                }

                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
            });
        }

        static void WriteFault(HttpListenerResponse aResponse, int aCode, string aDescription)
        {
            WriteXml(aResponse, 500, aWriter =>
            {
                WriteEnvelopeStart(aWriter);
                aWriter.WriteStartElement("s", "Fault", kNsSoap);
                aWriter.WriteElementString("faultcode", "s:Client");
                aWriter.WriteElementString("faultstring", "UPnPError");
                aWriter.WriteStartElement("detail");
                aWriter.WriteStartElement("UPnPError", "urn:schemas-upnp-org:control-1-0");
                aWriter.WriteElementString("errorCode", "urn:schemas-upnp-org:control-1-0", aCode.ToString());
                aWriter.WriteElementString("errorDescription", "urn:schemas-upnp-org:control-1-0", aDescription);
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
            });
        }

        static void WriteEnvelopeStart(XmlWriter aWriter)
        {
            aWriter.WriteStartElement("s", "Envelope", kNsSoap);
            aWriter.WriteAttributeString("s", "encodingStyle", kNsSoap, "http://schemas.xmlsoap.org/soap/encoding/");
            aWriter.WriteStartElement("s", "Body", kNsSoap);
        }

        static void WriteXml(HttpListenerResponse aResponse, int aStatus, Action<XmlWriter> aWrite)
        {
            MemoryStream lStream = new MemoryStream();
            XmlWriterSettings lSettings = new XmlWriterSettings();
            lSettings.Encoding = new UTF8Encoding(false);

            using (XmlWriter lWriter = XmlWriter.Create(lStream, lSettings))
            {
                aWrite(lWriter);
            }

            Write(aResponse, aStatus, "text/xml; charset=\"utf-8\"", lStream.ToArray());
        }

        static void Write(HttpListenerResponse aResponse, int aStatus, string aContentType, byte[] aBody)
        {
            aResponse.StatusCode = aStatus;
            aResponse.ContentType = aContentType;
            aResponse.ContentLength64 = aBody.Length;
            aResponse.OutputStream.Write(aBody, 0, aBody.Length);
        }

        class Invocation : IDvInvocation
        {
            string iResourceUriPrefix;

            public Invocation(string aResourceUriPrefix)
            {
                iResourceUriPrefix = aResourceUriPrefix;
            }

            public string ResourceUriPrefix()
            {
                return iResourceUriPrefix;
            }
        }

        class ResourceWriter : IResourceWriter
        {
            HttpListenerResponse iResponse;

            public ResourceWriter(HttpListenerResponse aResponse)
            {
                iResponse = aResponse;
            }

            public bool Begun { get; private set; }

            public void WriteResourceBegin(int aTotalBytes, string aMimeType)
            {
                Begun = true;
                iResponse.ContentType = aMimeType;
                iResponse.ContentLength64 = aTotalBytes;
            }

            public void WriteResource(byte[] aData, int aBytes)
            {
                iResponse.OutputStream.Write(aData, 0, aBytes);
            }

            public void WriteResourceEnd()
            {
            }
        }
    }
}
