using System;
using System.Collections.Generic;
using CyreTro.Net.Core;
using CyreTro.Net.Device;

namespace CyreTro.MediaServer
{
    class BrowseableRoot : IBrowseable, IResourceManager, IPluginManager, IDisposable
    {
        public BrowseableRoot(string aName, NetworkAdapter aAdapter, string aRoot, string aGitUri, IDeviceManager aDeviceManager, INetworkManager aNetworkManager, Presentation aPresentation) { throw new NotImplementedException(); }
        public void Start() { }
        public void SetAdapter(NetworkAdapter aAdapter) { }
        public string PresentationUri { get { throw new NotImplementedException(); } }
        public IItem Metadata(string aId) { throw new NotImplementedException(); }
        public IEnumerable<IItem> Children(string aId) { throw new NotImplementedException(); }
        public event EventHandler<EventArgs> ContentsChanged;
        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter) { }
        public event EventHandler<EventArgs> PluginListChanged;
        public event EventHandler<EventArgs> PluginStateChanged;
        public IEnumerable<IWebApp> PluginList { get { throw new NotImplementedException(); } }
        public void SetEnabled(string aId, bool aValue) { }
        public void Refresh(string aId) { }
        public void Dispose() { }
    }

    class BrowseableMemoryCache : IBrowseable
    {
        public BrowseableMemoryCache(IBrowseable aBrowseable) { throw new NotImplementedException(); }
        public IItem Metadata(string aId) { throw new NotImplementedException(); }
        public IEnumerable<IItem> Children(string aId) { throw new NotImplementedException(); }
        public event EventHandler<EventArgs> ContentsChanged;
    }
}
