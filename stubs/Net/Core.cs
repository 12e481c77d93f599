// Stand-in for the UPnP stack's core (CyreTro.Net.Core): the library's start on a subnet and the
// host's IPv4 network adapters. No SSDP; the device host is an HTTP server on the adapter's address.
// The device host is in DeviceHost.cs; a change of the host's IPv4 subnets is found by comparing
// them every few seconds.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using CyreTro.Net.Device;

namespace CyreTro.Net.Core
{
    public delegate void ChangedListener();

    public class InitParams
    {
        public uint DvNumServerThreads;
        public ChangedListener SubnetListChangedListener;
    }

    /// <summary>
    /// An IPv4 address of the host. Subnet and address hold the first octet in the low byte, as
    /// new IPAddress(long) reads them: 127.0.0.0 is 127.
    /// </summary>
    public class NetworkAdapter
    {
        uint iSubnet;
        uint iAddress;
        string iName;

        internal NetworkAdapter(uint aSubnet, uint aAddress, string aName)
        {
            iSubnet = aSubnet;
            iAddress = aAddress;
            iName = aName;
        }

        public uint Subnet()
        {
            return iSubnet;
        }

        public uint Address()
        {
            return iAddress;
        }

        public string Name()
        {
            return iName;
        }

        internal static uint ToUint(IPAddress aAddress)
        {
            byte[] lBytes = aAddress.GetAddressBytes();
            return (uint)(lBytes[0] | lBytes[1] << 8 | lBytes[2] << 16 | lBytes[3] << 24);
        }
    }

    /// <summary>
    /// The host's IPv4 adapters, one per subnet (the first address found on it), in the order the
    /// system lists its interfaces. Loopback is included.
    /// </summary>
    public class SubnetList : IDisposable
    {
        List<NetworkAdapter> iAdapters;

        public SubnetList()
        {
            iAdapters = new List<NetworkAdapter>();

            foreach (NetworkInterface lInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation lInfo in lInterface.GetIPProperties().UnicastAddresses)
                {
                    if (lInfo.Address.AddressFamily != AddressFamily.InterNetwork || lInfo.IPv4Mask == null)
                    {
                        continue;
                    }

                    uint lAddress = NetworkAdapter.ToUint(lInfo.Address);
                    uint lSubnet = lAddress & NetworkAdapter.ToUint(lInfo.IPv4Mask);

                    if (!iAdapters.Exists(aAdapter => aAdapter.Subnet() == lSubnet))
                    {
                        iAdapters.Add(new NetworkAdapter(lSubnet, lAddress, lInterface.Name));
                    }
                }
            }
        }

        public IList<NetworkAdapter> Adapters
        {
            get
            {
                return iAdapters;
            }
        }

        /// <summary>
        /// One line per adapter; two lists with the same text hold the same subnets.
        /// </summary>
        internal string Text()
        {
            string lText = String.Empty;

            foreach (NetworkAdapter lAdapter in iAdapters)
            {
                lText += lAdapter.Name() + " " + lAdapter.Subnet() + " " + lAdapter.Address() + "\n";
            }

            return lText;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One per program. StartCombined starts the process's device host (shared by every Library of
    /// the process, stopped when the last one is disposed).
    /// </summary>
    public class Library : IDisposable
    {
        const int kPollMilliseconds = 5000;

        InitParams iParams;
        Timer iTimer;
        string iSubnets;
        bool iStarted;
        bool iDisposed;
        object iLock;

        public static Library Create(InitParams aParams)
        {
            return new Library(aParams);
        }

        Library(InitParams aParams)
        {
            iParams = aParams;
            iLock = new object();
            iSubnets = new SubnetList().Text();
            iTimer = new Timer(CheckSubnets, null, kPollMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Starts the device host on the adapter of aSubnet, else on the first adapter.
        /// </summary>
        public void StartCombined(uint aSubnet)
        {
            IList<NetworkAdapter> lAdapters = new SubnetList().Adapters;
            NetworkAdapter lAdapter = null;

            foreach (NetworkAdapter lCandidate in lAdapters)
            {
                if (lCandidate.Subnet() == aSubnet)
                {
                    lAdapter = lCandidate;
                    break;
                }
            }

            if (lAdapter == null && lAdapters.Count > 0)
            {
                lAdapter = lAdapters[0];
            }

            // no IPv4 address at all: loopback
            DvDeviceHost.Start(lAdapter == null ? NetworkAdapter.ToUint(IPAddress.Loopback) : lAdapter.Address());
            iStarted = true;
        }

        /// <summary>
        /// Moves the device host to the adapter's address; the enabled devices stay published.
        /// </summary>
        public void SetCurrentSubnet(NetworkAdapter aAdapter)
        {
            if (aAdapter != null)
            {
                DvDeviceHost.Move(aAdapter.Address());
            }
        }

        void CheckSubnets(object aState)
        {
            string lSubnets = new SubnetList().Text();

            if (lSubnets != iSubnets)
            {
                iSubnets = lSubnets;

                if (iParams.SubnetListChangedListener != null)
                {
                    iParams.SubnetListChangedListener();
                }
            }

            lock (iLock)
            {
                if (!iDisposed)
                {
                    iTimer.Change(kPollMilliseconds, Timeout.Infinite);
                }
            }
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
                iTimer.Dispose();
            }

            if (iStarted)
            {
                DvDeviceHost.Stop();
            }
        }
    }
}
