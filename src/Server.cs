/*
 * Builds and runs the media server. The constructor sets up, in order, the user data folder, a
 * persisted UDN, a single-instance lock, logging, the network library, the browse tree, the UPnP
 * media server and the shared playlists. The class also acts as device and network manager for the
 * UI: when the subnet list changes or a subnet is chosen, it swaps the adapter list under a named
 * Mutex and then raises AdapterListChanged. The chosen subnet and the UDN are kept in files under
 * the data folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using CyreTro.Net.Core;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer
{
    public class Server : IDeviceManager, INetworkManager, IDisposable
    {
        InitParams iInitParams;
        Library iLibrary;
        BrowseableRoot iBrowseableRoot;
        BrowseableMemoryCache iBrowseableMemoryCache;
        UpnpBrowseable iUpnpBrowseable;
        UpnpMediaServer iMediaServer;
        SharedPlaylists iSharedPlaylists;
        string iRoot;
        /// <summary>
        /// The preferred subnet. It is read from subnet.settings, replaced by the found adapter's
        /// subnet at startup, and afterwards changed only by SetSubnet.
        /// </summary>
        uint iSubnet;
        AdapterList iAdapterList;
        /// <summary>
        /// Named from manufacturer plus model, so it detects a second running instance; it also
        /// guards iAdapterList within this process.
        /// </summary>
        Mutex iMutex;
        /// <summary>
        /// These hold the last values pushed by the UI; the media server is enabled when either one
        /// is true.
        /// </summary>
        bool iWebPluginsEnabled;
        bool iItunesEnabled;

        public Server(string aGitUri, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, Presentation aPresentation, IconInfo aIconInfo)
        {
            // set up settings folder

            iRoot = Xen.Environment.UserDataPath;

            if (!Directory.Exists(iRoot))
            {
                Directory.CreateDirectory(iRoot);
            }

            // generate udn

            string udn = GenerateUdn(iRoot, aManufacturer, aModel);

            // check for simultaneous runs

            bool created;

            // created is false when this named mutex already exists, and construction then stops
            // before logging starts. By that point the UDN file has already been read or written.
            iMutex = new Mutex(false, aManufacturer + aModel, out created);

            if (!created)
            {
                throw new ApplicationException(Xen.Environment.AppName + " is already running");
            }

            // initialise logging

            Log.Initialise(iRoot, aManufacturer, aModel);
            Log.Write("server", "started");

            // validate remote certificates

            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);

            // set up library

            iInitParams = new InitParams();
            iInitParams.DvNumServerThreads = 20;
            iInitParams.SubnetListChangedListener = new ChangedListener(SubnetListChanged);

            iLibrary = Library.Create(iInitParams);

            // A missing or unreadable settings file gives 0. When the adapter list finds an
            // adapter, that adapter's subnet replaces the stored value before the library starts
            // on it.
            iSubnet = ReadSubnet(iRoot);
            iAdapterList = new AdapterList(iSubnet);

            if (iAdapterList.Adapter != null)
            {
                iSubnet = iAdapterList.Adapter.Subnet();
            }

            iLibrary.StartCombined(iSubnet);

            // set up containers

            string name = aManufacturer + " " + aModel;

            iBrowseableRoot = new BrowseableRoot(name, iAdapterList.Adapter, iRoot, aGitUri, this, this, aPresentation);
            iBrowseableMemoryCache = new BrowseableMemoryCache(iBrowseableRoot);
            iUpnpBrowseable = new UpnpBrowseable(udn, iBrowseableMemoryCache);

            // set up media server

            string friendlyName = System.Environment.MachineName;

            iMediaServer = new UpnpMediaServer(udn, friendlyName, aManufacturer, aManufacturerUrl, aModel, aModelUrl, iUpnpBrowseable, iBrowseableRoot, aIconInfo);
            iSharedPlaylists = new SharedPlaylists(iAdapterList.Adapter, iRoot, friendlyName, aManufacturer, aManufacturerUrl, aModel, aModelUrl, iBrowseableRoot, aIconInfo);
            // Started last, after the media server and shared playlists have been built on top of
            // it.
            iBrowseableRoot.Start();
        }


        /// <summary>
        /// Rebuilds the list for the current preferred subnet so it reflects the new set of
        /// subnets. The event is raised after the mutex is released, so handlers can take the lock
        /// in AdapterList.
        /// </summary>
        void SubnetListChanged()
        {
            iMutex.WaitOne();
            iAdapterList.Dispose();
            iAdapterList = new AdapterList(iSubnet);
            iMutex.ReleaseMutex();

            if (AdapterListChanged != null)
            {
                AdapterListChanged(this, EventArgs.Empty);
            }
        }

        public IAdapterList AdapterList
        {
            get
            {
                iMutex.WaitOne();
                IAdapterList list = iAdapterList;
                iMutex.ReleaseMutex();

                return list;
            }
        }

        /// <summary>
        /// The old list is disposed and replaced under the lock, and the resulting adapter is
        /// captured there. Persisting the subnet and passing the adapter to the library, browse
        /// tree and shared playlists happen outside the lock, and listeners are notified last.
        /// </summary>
        public void SetSubnet(uint aSubnet)
        {
            iMutex.WaitOne();
            iAdapterList.Dispose();
            iAdapterList = new AdapterList(aSubnet);
            iSubnet = aSubnet;
            NetworkAdapter adapter = iAdapterList.Adapter;
            iMutex.ReleaseMutex();

            WriteSubnet(iRoot, aSubnet);
            iLibrary.SetCurrentSubnet(adapter);
            iBrowseableRoot.SetAdapter(adapter);
            iSharedPlaylists.SetAdapter(adapter);

            if (AdapterListChanged != null)
            {
                AdapterListChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> AdapterListChanged;

        /// <summary>
        /// Tears things down in roughly the reverse order of construction, disposing the named
        /// mutex handle last.
        /// </summary>
        public void Dispose()
        {
            Log.Write("server", "closed");

            iSharedPlaylists.Dispose();
            iMediaServer.Dispose();
            iBrowseableRoot.Dispose();
            iAdapterList.Dispose();
            iLibrary.Dispose();

            iMutex.Dispose();
        }

        public bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public string PresentationUri
        {
            get
            {
                return iBrowseableRoot.PresentationUri;
            }
        }

        /// <summary>
        /// Write-only. The media server stays enabled while either flag is true; for example,
        /// plugins false and iTunes true still leaves it on. Only both false turn it off.
        /// </summary>
        public bool WebPluginsEnabled
        {
            set
            {
                iWebPluginsEnabled = value;
                iMediaServer.Enabled = iWebPluginsEnabled || iItunesEnabled;
            }
        }

        public bool ItunesEnabled
        {
            set
            {
                iItunesEnabled = value;
                iMediaServer.Enabled = iWebPluginsEnabled || iItunesEnabled;
            }
        }

        public bool PlaylistManagerDeviceEnabled
        {
            set
            {
                iSharedPlaylists.Enabled = value;
            }
        }

        /// <summary>
        /// Returns 0 when the file is missing or its content does not parse as an unsigned integer.
        /// The FileStream belongs to the StreamReader and is closed with it.
        /// </summary>
        static uint ReadSubnet(string aRoot)
        {
            string path = Path.Combine(aRoot, "subnet.settings");

            try
            {
                FileStream finp = new FileStream(path, FileMode.Open, FileAccess.Read);

                using (StreamReader inp = new StreamReader(finp))
                {
                    string text = inp.ReadToEnd();
                    return uint.Parse(text);
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// FileMode.Create replaces any earlier value. Errors while writing are swallowed, but an
        /// exception from opening the file happens outside the try and reaches the caller.
        /// </summary>
        static void WriteSubnet(string aRoot, uint aValue)
        {
            string path = Path.Combine(aRoot, "subnet.settings");

            FileStream foutp = new FileStream(path, FileMode.Create, FileAccess.Write);

            try
            {
                using (StreamWriter outp = new StreamWriter(foutp))
                {
                    string text = aValue.ToString();

                    outp.Write(text);
                    outp.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A successful read returns the file's full text unchanged as the UDN, so the UDN stays
        /// the same across runs. Only when reading fails is a new value made, by hashing
        /// manufacturer, model and a random number joined with hyphens, such as "M-X-1234"; it is
        /// written and returned. A failure to write becomes an ApplicationException, which stops
        /// the constructor.
        /// </summary>
        static string GenerateUdn(string aRoot, string aManufacturer, string aModel)
        {
            string path = Path.Combine(aRoot, "udn.settings");
            FileStream s;
            string value;

            // read from existing file

            try
            {
                s = new FileStream(path, FileMode.Open, FileAccess.Read);

                using (StreamReader sr = new StreamReader(s))
                {
                    value = sr.ReadToEnd();
                    return value;
                }
            }
            catch
            {
            }

            // create new file

            try
            {
                s = new FileStream(path, FileMode.Create, FileAccess.Write);

                using (StreamWriter sw = new StreamWriter(s))
                {
                    string source = aManufacturer + "-" + aModel + "-" + new Random().Next();
                    value = Extensions.Hash(source);
                    sw.Write(value);
                    sw.Close();

                    return value;
                }
            }
            catch
            {
                throw new ApplicationException("Unable to generate udn");
            }
        }
    }
}
