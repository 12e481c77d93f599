using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Net.Core;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// The host's subnets in one order, with the adapter names in the same order. Adapter is the one
    /// on the subnet asked for, else the first, else null; Current is its position.
    /// </summary>
    public class AdapterList : IAdapterList, IDisposable
    {
        SubnetList iSubnetList;
        uint iCurrent;
        NetworkAdapter iAdapter;

        public AdapterList(uint aSubnet)
        {
            iSubnetList = new SubnetList();
            iCurrent = 0;
            iAdapter = iSubnetList.Adapters.FirstOrDefault();

            for (int i = 0; i < iSubnetList.Adapters.Count; i++)
            {
                if (iSubnetList.Adapters[i].Subnet() == aSubnet)
                {
                    iCurrent = (uint)i;
                    iAdapter = iSubnetList.Adapters[i];
                    break;
                }
            }
        }

        public uint Current
        {
            get
            {
                return iCurrent;
            }
        }

        public NetworkAdapter Adapter
        {
            get
            {
                return iAdapter;
            }
        }

        public IEnumerable<uint> Subnets
        {
            get
            {
                return iSubnetList.Adapters.Select(aAdapter => aAdapter.Subnet());
            }
        }

        public IEnumerable<string> Adapters
        {
            get
            {
                return iSubnetList.Adapters.Select(aAdapter => aAdapter.Name());
            }
        }

        public void Dispose()
        {
            iSubnetList.Dispose();
        }
    }
}
