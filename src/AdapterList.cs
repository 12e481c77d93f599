using System;
using System.Collections.Generic;
using CyreTro.Net.Core;

namespace CyreTro.MediaServer
{
    public class AdapterList : IAdapterList, IDisposable
    {
        public AdapterList(uint aSubnet) { throw new NotImplementedException(); }
        public uint Current { get { throw new NotImplementedException(); } }
        public NetworkAdapter Adapter { get { throw new NotImplementedException(); } }
        public IEnumerable<uint> Subnets { get { throw new NotImplementedException(); } }
        public IEnumerable<string> Adapters { get { throw new NotImplementedException(); } }
        public void Dispose() { }
    }
}
