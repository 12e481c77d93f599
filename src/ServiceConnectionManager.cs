/*
 * Implements the UPnP ConnectionManager service with fixed values: no current connections, no sink
 * formats, and a source protocol info of "*:*:*:*", which matches any protocol, network, format
 * and extra field.
 */
using System;
using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer
{
    class ServiceConnectionManager : DvProviderUpnpOrgConnectionManager1
    {
        public ServiceConnectionManager(DvDevice aDevice) : base(aDevice)
        {
            EnablePropertyCurrentConnectionIDs();
            EnablePropertySinkProtocolInfo();
            EnablePropertySourceProtocolInfo();
            SetPropertyCurrentConnectionIDs(String.Empty);
            SetPropertySinkProtocolInfo(String.Empty);
            SetPropertySourceProtocolInfo("*:*:*:*");

            EnableActionConnectionComplete();
            EnableActionGetCurrentConnectionIDs();
            EnableActionGetCurrentConnectionInfo();
            EnableActionGetProtocolInfo();
            EnableActionPrepareForConnection();
        }

        /// <summary>
        /// Each of the three connection-setup actions is enabled in the constructor, but every call
        /// to them is answered with an ActionError.
        /// </summary>
        protected override void ConnectionComplete(IDvInvocation aInvocation, int aConnectionID)
        {
            throw (new ActionError());
        }

        /// <summary>
        /// Answers from the stored property, which the constructor left empty, so callers get an
        /// empty ID list.
        /// </summary>
        protected override void GetCurrentConnectionIDs(IDvInvocation aInvocation, out string aConnectionIDs)
        {
            aConnectionIDs = PropertyCurrentConnectionIDs();
        }

        protected override void GetCurrentConnectionInfo(IDvInvocation aInvocation, int aConnectionID, out int aRcsID, out int aAVTransportID, out string aProtocolInfo, out string aPeerConnectionManager, out int aPeerConnectionID, out string aDirection, out string aStatus)
        {
            throw (new ActionError());
        }

        /// <summary>
        /// Returns the fixed wildcard source and the empty sink set in the constructor.
        /// </summary>
        protected override void GetProtocolInfo(IDvInvocation aInvocation, out string aSource, out string aSink)
        {
            aSource = PropertySourceProtocolInfo();
            aSink = PropertySinkProtocolInfo();
        }

        protected override void PrepareForConnection(IDvInvocation aInvocation, string aRemoteProtocolInfo, string aPeerConnectionManager, int aPeerConnectionID, string aDirection, out int aConnectionID, out int aAVTransportID, out int aRcsID)
        {
            throw (new ActionError());
        }
    }
}
