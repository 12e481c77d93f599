// Stand-in for the shared-playlist device (CyreTro.Media.PlaylistManager).
// A device without services, published on the device host while started, named from its arguments,
// with the icon served through the given resource manager and a udn generated once and kept in aRoot.
using System;
using System.IO;
using System.Security;
using CyreTro.Net.Core;
using CyreTro.Net.Device;

namespace CyreTro.Media
{
    public class PlaylistManager : IDisposable
    {
        DvDeviceStandard iDevice;

        public PlaylistManager(NetworkAdapter aAdapter, string aRoot, string aMachineName, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, IResourceManager aResourceManager, string aIconUri, string aIconMimeType, uint aIconWidth, uint aIconHeight, uint aIconDepth)
        {
            string lUdn = ReadUdn(Path.Combine(aRoot, "playlists.udn.settings"));

            iDevice = new DvDeviceStandard(lUdn, aResourceManager);
            iDevice.SetAttribute("Upnp.Domain", "cyretro.com");
            iDevice.SetAttribute("Upnp.Type", "PlaylistManager");
            iDevice.SetAttribute("Upnp.Version", "1");
            iDevice.SetAttribute("Upnp.FriendlyName", aManufacturer + " " + aModel + " Playlists [" + aMachineName + "]");
            iDevice.SetAttribute("Upnp.Manufacturer", aManufacturer);
            iDevice.SetAttribute("Upnp.ManufacturerUrl", aManufacturerUrl);
            iDevice.SetAttribute("Upnp.ModelName", aModel);
            iDevice.SetAttribute("Upnp.ModelUrl", aModelUrl);

            if (aIconUri != String.Empty)
            {
                iDevice.SetAttribute("Upnp.IconList", String.Format("<icon><mimetype>{0}</mimetype><width>{1}</width><height>{2}</height><depth>{3}</depth><url>/{4}/resource/{5}</url></icon>", SecurityElement.Escape(aIconMimeType), aIconWidth, aIconHeight, aIconDepth, lUdn, SecurityElement.Escape(aIconUri)));
            }
        }

        /// <summary>
        /// The udn kept in aPath; a new one is made and saved when the file cannot be read.
        /// </summary>
        static string ReadUdn(string aPath)
        {
            try
            {
                return File.ReadAllText(aPath);
            }
            catch
            {
                string lUdn = Guid.NewGuid().ToString("N");
                File.WriteAllText(aPath, lUdn);
                return lUdn;
            }
        }

        public void Start()
        {
            iDevice.SetEnabled();
        }

        public void Stop(Action aCompleted)
        {
            iDevice.SetDisabled(aCompleted);
        }

        /// <summary>
        /// Nothing to do: the device host moves with the library, devices included.
        /// </summary>
        public void SetAdapter(NetworkAdapter aAdapter)
        {
        }

        public void Dispose()
        {
            iDevice.Dispose();
        }
    }
}
