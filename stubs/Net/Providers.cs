// Stand-in for the UPnP stack's service providers (CyreTro.Net.Device.Providers): the
// ConnectionManager:1 and ContentDirectory:1 members that the media server calls or overrides.
// Each EnableAction* makes the device host answer that action (standard argument names) by calling
// the overridable method; properties are kept but not evented, so EnableProperty* do nothing.
using System;
using System.Collections.Generic;

namespace CyreTro.Net.Device.Providers
{
    /// <summary>
    /// Each EnableAction* method registers one action with the base DvProvider through AddAction.
    /// It passes the action's input and output argument names and a handler that turns numeric
    /// inputs into numbers with ArgInt or ArgUint, calls the matching virtual method, and returns
    /// its out values as strings in output-name order. The virtual methods throw ActionError unless
    /// a subclass overrides them. Property values sit in private fields that the public
    /// SetProperty* and Property* methods pass by reference to the base class. ContentDirectory has
    /// a getter only for SystemUpdateID.
    /// </summary>
    public class DvProviderUpnpOrgConnectionManager1 : DvProvider
    {
        string iSourceProtocolInfo;
        string iSinkProtocolInfo;
        string iCurrentConnectionIDs;

        protected DvProviderUpnpOrgConnectionManager1(DvDevice aDevice)
            : base(aDevice, "upnp.org", "ConnectionManager", 1)
        {
        }

        protected void EnablePropertySourceProtocolInfo() { }
        protected void EnablePropertySinkProtocolInfo() { }
        protected void EnablePropertyCurrentConnectionIDs() { }

        public bool SetPropertySourceProtocolInfo(string aValue)
        {
            return SetProperty(ref iSourceProtocolInfo, aValue);
        }

        public bool SetPropertySinkProtocolInfo(string aValue)
        {
            return SetProperty(ref iSinkProtocolInfo, aValue);
        }

        public bool SetPropertyCurrentConnectionIDs(string aValue)
        {
            return SetProperty(ref iCurrentConnectionIDs, aValue);
        }

        public string PropertySourceProtocolInfo()
        {
            return Property(ref iSourceProtocolInfo);
        }

        public string PropertySinkProtocolInfo()
        {
            return Property(ref iSinkProtocolInfo);
        }

        public string PropertyCurrentConnectionIDs()
        {
            return Property(ref iCurrentConnectionIDs);
        }

        protected void EnableActionGetProtocolInfo()
        {
            AddAction("GetProtocolInfo", new string[0], new string[] { "Source", "Sink" }, (aInvocation, aArgs) =>
            {
                string lSource;
                string lSink;
                GetProtocolInfo(aInvocation, out lSource, out lSink);
                return new string[] { lSource, lSink };
            });
        }

        protected void EnableActionPrepareForConnection()
        {
            AddAction("PrepareForConnection", new string[] { "RemoteProtocolInfo", "PeerConnectionManager", "PeerConnectionID", "Direction" }, new string[] { "ConnectionID", "AVTransportID", "RcsID" }, (aInvocation, aArgs) =>
            {
                int lConnectionID;
                int lAVTransportID;
                int lRcsID;
                PrepareForConnection(aInvocation, aArgs["RemoteProtocolInfo"], aArgs["PeerConnectionManager"], ArgInt(aArgs, "PeerConnectionID"), aArgs["Direction"], out lConnectionID, out lAVTransportID, out lRcsID);
                return new string[] { lConnectionID.ToString(), lAVTransportID.ToString(), lRcsID.ToString() };
            });
        }

        protected void EnableActionConnectionComplete()
        {
            AddAction("ConnectionComplete", new string[] { "ConnectionID" }, new string[0], (aInvocation, aArgs) =>
            {
                ConnectionComplete(aInvocation, ArgInt(aArgs, "ConnectionID"));
                return new string[0];
            });
        }

        protected void EnableActionGetCurrentConnectionIDs()
        {
            AddAction("GetCurrentConnectionIDs", new string[0], new string[] { "ConnectionIDs" }, (aInvocation, aArgs) =>
            {
                string lConnectionIDs;
                GetCurrentConnectionIDs(aInvocation, out lConnectionIDs);
                return new string[] { lConnectionIDs };
            });
        }

        protected void EnableActionGetCurrentConnectionInfo()
        {
            AddAction("GetCurrentConnectionInfo", new string[] { "ConnectionID" }, new string[] { "RcsID", "AVTransportID", "ProtocolInfo", "PeerConnectionManager", "PeerConnectionID", "Direction", "Status" }, (aInvocation, aArgs) =>
            {
                int lRcsID;
                int lAVTransportID;
                string lProtocolInfo;
                string lPeerConnectionManager;
                int lPeerConnectionID;
                string lDirection;
                string lStatus;
                GetCurrentConnectionInfo(aInvocation, ArgInt(aArgs, "ConnectionID"), out lRcsID, out lAVTransportID, out lProtocolInfo, out lPeerConnectionManager, out lPeerConnectionID, out lDirection, out lStatus);
                return new string[] { lRcsID.ToString(), lAVTransportID.ToString(), lProtocolInfo, lPeerConnectionManager, lPeerConnectionID.ToString(), lDirection, lStatus };
            });
        }

        protected virtual void GetProtocolInfo(IDvInvocation aInvocation, out string aSource, out string aSink) { throw new ActionError(); }
        protected virtual void PrepareForConnection(IDvInvocation aInvocation, string aRemoteProtocolInfo, string aPeerConnectionManager, int aPeerConnectionID, string aDirection, out int aConnectionID, out int aAVTransportID, out int aRcsID) { throw new ActionError(); }
        protected virtual void ConnectionComplete(IDvInvocation aInvocation, int aConnectionID) { throw new ActionError(); }
        protected virtual void GetCurrentConnectionIDs(IDvInvocation aInvocation, out string aConnectionIDs) { throw new ActionError(); }
        protected virtual void GetCurrentConnectionInfo(IDvInvocation aInvocation, int aConnectionID, out int aRcsID, out int aAVTransportID, out string aProtocolInfo, out string aPeerConnectionManager, out int aPeerConnectionID, out string aDirection, out string aStatus) { throw new ActionError(); }
    }

    public class DvProviderUpnpOrgContentDirectory1 : DvProvider
    {
        uint iSystemUpdateID;
        string iContainerUpdateIDs;
        string iTransferIDs;

        protected DvProviderUpnpOrgContentDirectory1(DvDevice aDevice)
            : base(aDevice, "upnp.org", "ContentDirectory", 1)
        {
        }

        protected void EnablePropertySystemUpdateID() { }
        protected void EnablePropertyContainerUpdateIDs() { }
        protected void EnablePropertyTransferIDs() { }

        public bool SetPropertySystemUpdateID(uint aValue)
        {
            return SetProperty(ref iSystemUpdateID, aValue);
        }

        public bool SetPropertyContainerUpdateIDs(string aValue)
        {
            return SetProperty(ref iContainerUpdateIDs, aValue);
        }

        public bool SetPropertyTransferIDs(string aValue)
        {
            return SetProperty(ref iTransferIDs, aValue);
        }

        public uint PropertySystemUpdateID()
        {
            return Property(ref iSystemUpdateID);
        }

        protected void EnableActionBrowse()
        {
            AddAction("Browse", new string[] { "ObjectID", "BrowseFlag", "Filter", "StartingIndex", "RequestedCount", "SortCriteria" }, new string[] { "Result", "NumberReturned", "TotalMatches", "UpdateID" }, (aInvocation, aArgs) =>
            {
                string lResult;
                uint lNumberReturned;
                uint lTotalMatches;
                uint lUpdateID;
                Browse(aInvocation, aArgs["ObjectID"], aArgs["BrowseFlag"], aArgs["Filter"], ArgUint(aArgs, "StartingIndex"), ArgUint(aArgs, "RequestedCount"), aArgs["SortCriteria"], out lResult, out lNumberReturned, out lTotalMatches, out lUpdateID);
                return new string[] { lResult, lNumberReturned.ToString(), lTotalMatches.ToString(), lUpdateID.ToString() };
            });
        }

        protected void EnableActionGetSearchCapabilities()
        {
            AddAction("GetSearchCapabilities", new string[0], new string[] { "SearchCaps" }, (aInvocation, aArgs) =>
            {
                string lSearchCaps;
                GetSearchCapabilities(aInvocation, out lSearchCaps);
                return new string[] { lSearchCaps };
            });
        }

        protected void EnableActionGetSortCapabilities()
        {
            AddAction("GetSortCapabilities", new string[0], new string[] { "SortCaps" }, (aInvocation, aArgs) =>
            {
                string lSortCaps;
                GetSortCapabilities(aInvocation, out lSortCaps);
                return new string[] { lSortCaps };
            });
        }

        protected void EnableActionGetSystemUpdateID()
        {
            AddAction("GetSystemUpdateID", new string[0], new string[] { "Id" }, (aInvocation, aArgs) =>
            {
                uint lId;
                GetSystemUpdateID(aInvocation, out lId);
                return new string[] { lId.ToString() };
            });
        }

        protected virtual void Browse(IDvInvocation aInvocation, string aObjectID, string aBrowseFlag, string aFilter, uint aStartingIndex, uint aRequestedCount, string aSortCriteria, out string aResult, out uint aNumberReturned, out uint aTotalMatches, out uint aUpdateID) { throw new ActionError(); }
        protected virtual void GetSearchCapabilities(IDvInvocation aInvocation, out string aSearchCaps) { throw new ActionError(); }
        protected virtual void GetSortCapabilities(IDvInvocation aInvocation, out string aSortCaps) { throw new ActionError(); }
        protected virtual void GetSystemUpdateID(IDvInvocation aInvocation, out uint aId) { throw new ActionError(); }
    }
}
