// Stand-in for the shared-playlist device (CyreTro.Media.PlaylistManager).
using System;
using CyreTro.Net.Core;
using CyreTro.Net.Device;

namespace CyreTro.Media
{
    public class PlaylistManager : IDisposable
    {
        public PlaylistManager(NetworkAdapter aAdapter, string aRoot, string aMachineName, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, IResourceManager aResourceManager, string aIconUri, string aIconMimeType, uint aIconWidth, uint aIconHeight, uint aIconDepth) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void Stop(Action aCompleted) { throw new NotImplementedException(); }
        public void SetAdapter(NetworkAdapter aAdapter) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
