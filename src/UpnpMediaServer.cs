/*
 * Builds a UPnP MediaServer device from identity strings and attaches ConnectionManager and
 * ContentDirectory providers to it. The device is published only after Enabled is set to true.
 * Dispose releases both providers before the device that hosts them.
 */
using System;
using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer
{
    class UpnpMediaServer : IDisposable
    {
        bool iEnabled;
        DvDeviceStandard iDevice;
        ServiceConnectionManager iProviderConnectionManager;
        ServiceContentDirectory iProviderContentDirectory;

        public UpnpMediaServer(string aUdn, string aMachineName, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, IUpnpBrowseable aBrowseable, IResourceManager aResourceManager, IconInfo aIconInfo)
        {
            iDevice = new DvDeviceStandard(aUdn, aResourceManager);
            // The presentation URL points into the device's own resource path; a udn of abc gives
            // "/abc/resource/".
            if(aIconInfo != null)
                aIconInfo.PresentationUrl = String.Format("/{0}/resource/", aUdn);
            iDevice.SetAttribute("Upnp.Domain", "upnp.org");
            iDevice.SetAttribute("Upnp.Type", "MediaServer");
            iDevice.SetAttribute("Upnp.Version", "1");
            // The friendly name combines manufacturer, model and machine name, so Maker, Box and
            // pc1 give "Maker Box [pc1]".
            iDevice.SetAttribute("Upnp.FriendlyName", (aManufacturer + " " + aModel + " [" + aMachineName + "]"));
            iDevice.SetAttribute("Upnp.Manufacturer", aManufacturer);
            iDevice.SetAttribute("Upnp.ManufacturerUrl", aManufacturerUrl);
            iDevice.SetAttribute("Upnp.ModelName", aModel);
            iDevice.SetAttribute("Upnp.ModelUrl", aModelUrl);
            if(aIconInfo != null)
                iDevice.SetAttribute("Upnp.IconList", aIconInfo.Xml);

            iProviderConnectionManager = new ServiceConnectionManager(iDevice);
            iProviderContentDirectory = new ServiceContentDirectory(iDevice, aBrowseable);
            
            // The device starts disabled, and nothing is advertised until Enabled is set.
            iEnabled = false;
        }
        
        public bool Enabled
        {
            get
            {
                return iEnabled;
            }
            set
            {
                // Only a change of value reaches the device, so setting the same value twice does
                // nothing.
                if(iEnabled != value)
                {
                    iEnabled = value;
                    if(iEnabled)
                        iDevice.SetEnabled();
                    else
                        iDevice.SetDisabled(DisabledComplete);
                }
            }
        }

        /// <summary>
        /// This is the completion callback for SetDisabled, and it does no work once the device
        /// finishes disabling.
        /// </summary>
        void DisabledComplete()
        {
        }

        public void Dispose()
        {
            iProviderConnectionManager.Dispose();
            iProviderContentDirectory.Dispose();
            iDevice.Dispose();
        }
    }
}
