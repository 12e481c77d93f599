// Stand-in for the UPnP stack's service providers (CyreTro.Net.Device.Providers): the
// ConnectionManager:1 and ContentDirectory:1 members that the media server calls or overrides.
using System;

namespace CyreTro.Net.Device.Providers
{
    public class DvProviderUpnpOrgConnectionManager1 : IDisposable
    {
        protected DvProviderUpnpOrgConnectionManager1(DvDevice aDevice) { throw new NotImplementedException(); }
        protected void EnablePropertySourceProtocolInfo() { }
        protected void EnablePropertySinkProtocolInfo() { }
        protected void EnablePropertyCurrentConnectionIDs() { }
        public bool SetPropertySourceProtocolInfo(string aValue) { throw new NotImplementedException(); }
        public bool SetPropertySinkProtocolInfo(string aValue) { throw new NotImplementedException(); }
        public bool SetPropertyCurrentConnectionIDs(string aValue) { throw new NotImplementedException(); }
        public string PropertySourceProtocolInfo() { throw new NotImplementedException(); }
        public string PropertySinkProtocolInfo() { throw new NotImplementedException(); }
        public string PropertyCurrentConnectionIDs() { throw new NotImplementedException(); }
        protected void EnableActionGetProtocolInfo() { }
        protected void EnableActionPrepareForConnection() { }
        protected void EnableActionConnectionComplete() { }
        protected void EnableActionGetCurrentConnectionIDs() { }
        protected void EnableActionGetCurrentConnectionInfo() { }
        protected virtual void GetProtocolInfo(IDvInvocation aInvocation, out string aSource, out string aSink) { throw new ActionError(); }
        protected virtual void PrepareForConnection(IDvInvocation aInvocation, string aRemoteProtocolInfo, string aPeerConnectionManager, int aPeerConnectionID, string aDirection, out int aConnectionID, out int aAVTransportID, out int aRcsID) { throw new ActionError(); }
        protected virtual void ConnectionComplete(IDvInvocation aInvocation, int aConnectionID) { throw new ActionError(); }
        protected virtual void GetCurrentConnectionIDs(IDvInvocation aInvocation, out string aConnectionIDs) { throw new ActionError(); }
        protected virtual void GetCurrentConnectionInfo(IDvInvocation aInvocation, int aConnectionID, out int aRcsID, out int aAVTransportID, out string aProtocolInfo, out string aPeerConnectionManager, out int aPeerConnectionID, out string aDirection, out string aStatus) { throw new ActionError(); }
        public virtual void Dispose() { }
    }

    public class DvProviderUpnpOrgContentDirectory1 : IDisposable
    {
        protected DvProviderUpnpOrgContentDirectory1(DvDevice aDevice) { throw new NotImplementedException(); }
        protected void EnablePropertySystemUpdateID() { }
        protected void EnablePropertyContainerUpdateIDs() { }
        protected void EnablePropertyTransferIDs() { }
        public bool SetPropertySystemUpdateID(uint aValue) { throw new NotImplementedException(); }
        public bool SetPropertyContainerUpdateIDs(string aValue) { throw new NotImplementedException(); }
        public bool SetPropertyTransferIDs(string aValue) { throw new NotImplementedException(); }
        public uint PropertySystemUpdateID() { throw new NotImplementedException(); }
        protected void EnableActionBrowse() { }
        protected void EnableActionGetSearchCapabilities() { }
        protected void EnableActionGetSortCapabilities() { }
        protected void EnableActionGetSystemUpdateID() { }
        protected virtual void Browse(IDvInvocation aInvocation, string aObjectID, string aBrowseFlag, string aFilter, uint aStartingIndex, uint aRequestedCount, string aSortCriteria, out string aResult, out uint aNumberReturned, out uint aTotalMatches, out uint aUpdateID) { throw new ActionError(); }
        protected virtual void GetSearchCapabilities(IDvInvocation aInvocation, out string aSearchCaps) { throw new ActionError(); }
        protected virtual void GetSortCapabilities(IDvInvocation aInvocation, out string aSortCaps) { throw new ActionError(); }
        protected virtual void GetSystemUpdateID(IDvInvocation aInvocation, out uint aId) { throw new ActionError(); }
        public virtual void Dispose() { }
    }
}
