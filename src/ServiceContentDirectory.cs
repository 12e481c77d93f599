/*
 * Exposes an IUpnpBrowseable as the UPnP ContentDirectory service. Browse passes requests through
 * to it along with the invocation's resource URI prefix. SystemUpdateID follows the browseable's
 * UpdateId and is refreshed whenever the browseable raises ContentsChanged, until Dispose
 * unsubscribes.
 */
using System;
using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer
{
    public class ServiceContentDirectory : DvProviderUpnpOrgContentDirectory1
    {
        IUpnpBrowseable iBrowseable;

        public ServiceContentDirectory(DvDevice aDevice, IUpnpBrowseable aBrowseable)
            : base(aDevice)
        {
            iBrowseable = aBrowseable;
            // This subscription pairs with the unsubscribe in Dispose; while it is attached, the
            // browseable's event holds a reference to this provider.
            iBrowseable.ContentsChanged += EventBrowseableContentsChanged;

            EnablePropertySystemUpdateID();
            EnablePropertyContainerUpdateIDs();
            EnablePropertyTransferIDs();
            EnableActionBrowse();
            EnableActionGetSearchCapabilities();
            EnableActionGetSortCapabilities();
            EnableActionGetSystemUpdateID();

            SetPropertySystemUpdateID(iBrowseable.UpdateId);
            SetPropertyContainerUpdateIDs(String.Empty);
            SetPropertyTransferIDs(String.Empty);
        }

        public override void Dispose()
        {
            iBrowseable.ContentsChanged -= EventBrowseableContentsChanged;
            base.Dispose();
        }

        void EventBrowseableContentsChanged(object sender, EventArgs e)
        {
            SetPropertySystemUpdateID(iBrowseable.UpdateId);
        }

        protected override void Browse(IDvInvocation aInvocation, string aId, string aType, string aFilter,
                                       uint aIndex, uint aCount, string aSortCriteria, out string aResult,
                                       out uint aReturned, out uint aTotal, out uint aUpdateId)
        {
            string result;
            // Any type other than BrowseMetadata is handled as a direct-children browse; the
            // filter and sort criteria are not used.
            if(aType == "BrowseMetadata")
            {
                result = iBrowseable.Metadata(aId, out aUpdateId, aInvocation.ResourceUriPrefix());
                // A null result means the id is unknown, and it is reported to the control point
                // as an action error.
                if(result == null)
                    throw (new ActionError());
                // A metadata browse always describes exactly one object.
                aTotal = 1;
                aReturned = 1;                
            }
            else
            {
                result = iBrowseable.Children(aId, aIndex, aCount, out aTotal, out aReturned, out aUpdateId, aInvocation.ResourceUriPrefix());
            }
            aResult = result;
        }

        protected override void GetSearchCapabilities(IDvInvocation aInvocation, out string aSearchCaps)
        {
            // Empty strings advertise no search or sort support.
            aSearchCaps = String.Empty;
        }

        protected override void GetSortCapabilities(IDvInvocation aInvocation, out string aSortCaps)
        {
            aSortCaps = String.Empty;
        }

        protected override void GetSystemUpdateID(IDvInvocation aInvocation, out uint aId)
        {
            aId = PropertySystemUpdateID();
        }
    }
}
