// Stand-in for the UPnP stack's core (CyreTro.Net.Core): the library's start on a subnet and the
// host's IPv4 network adapters. No SSDP; the device host is an HTTP server on the adapter's address.
using System;
using System.Collections.Generic;

namespace CyreTro.Net.Core
{
    public delegate void ChangedListener();

    public class InitParams
    {
        public uint DvNumServerThreads;
        public ChangedListener SubnetListChangedListener;
    }

    public class NetworkAdapter
    {
        public uint Subnet() { throw new NotImplementedException(); }
        public uint Address() { throw new NotImplementedException(); }
        public string Name() { throw new NotImplementedException(); }
    }

    /// <summary>
    /// The host's IPv4 adapters, one per subnet, in a stable order.
    /// </summary>
    public class SubnetList : IDisposable
    {
        public SubnetList() { throw new NotImplementedException(); }
        public IList<NetworkAdapter> Adapters { get { throw new NotImplementedException(); } }
        public void Dispose() { }
    }

    public class Library : IDisposable
    {
        public static Library Create(InitParams aParams) { throw new NotImplementedException(); }
        public void StartCombined(uint aSubnet) { throw new NotImplementedException(); }
        public void SetCurrentSubnet(NetworkAdapter aAdapter) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
