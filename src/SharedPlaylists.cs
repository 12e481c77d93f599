/*
 * Wraps a PlaylistManager with an on/off switch saved in "playlists.settings" under the root. The
 * constructor reads the flag and starts the manager at once when it is enabled; later changes to
 * Enabled start or stop it. Missing icon info is passed on as empty strings and zero sizes.
 */
using System;
using System.IO;

using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Media;

namespace CyreTro.MediaServer
{
    class SharedPlaylists : IDisposable
    {
        private bool iEnabled;
        private string iSettingsPath;
        private PlaylistManager iPlaylistManager;

        public SharedPlaylists(NetworkAdapter aAdapter, string aRoot, string aMachineName, string aManufacturer, string aManufacturerUrl, string aModel, string aModelUrl, IResourceManager aResourceManager, IconInfo aIconInfo)
        {
            iSettingsPath = Path.Combine(aRoot, "playlists.settings");            
            iEnabled = ReadEnabled();
            iPlaylistManager = new PlaylistManager(aAdapter, aRoot, aMachineName, aManufacturer, aManufacturerUrl, aModel, aModelUrl, aResourceManager, aIconInfo == null ? string.Empty : aIconInfo.IconUri, aIconInfo == null ? string.Empty : aIconInfo.Mimetype, aIconInfo == null ? 0 : aIconInfo.Width, aIconInfo == null ? 0 : aIconInfo.Height, aIconInfo == null ? 0 : aIconInfo.Depth);
            if (iEnabled)
            {
                iPlaylistManager.Start();
            }
        }


        public void SetAdapter(NetworkAdapter aAdapter)
        {
            iPlaylistManager.SetAdapter(aAdapter);
        }

        public bool Enabled
        {
            get
            {
                return iEnabled;
            }
            // The setting is written before start or stop, so a failed write throws and leaves the
            // flag and the manager in their old state.
            set
            {
                if (iEnabled != value)
                {
                    WriteEnabled(value);
                    iEnabled = value;
                    if (iEnabled)
                    {
                        iPlaylistManager.Start();
                    }
                    else
                    {
                        iPlaylistManager.Stop(StopComplete);
                    }
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            iPlaylistManager.Dispose();
        }

        #endregion

        private void StopComplete()
        {
        }

        /// <summary>
        /// True only if the file holds exactly "enabled", so "disabled" or any extra text such as a
        /// trailing newline gives false. If the file cannot be opened, "enabled" is written and
        /// true is returned; if that write also fails, its exception leaves the constructor.
        /// </summary>
        private bool ReadEnabled()
        {
            try
            {
                FileStream lStream = new FileStream(iSettingsPath, FileMode.Open, FileAccess.Read);
                using (StreamReader lReader = new StreamReader(lStream))
                {
                    string lEnabled = lReader.ReadToEnd();
                    return lEnabled == "enabled";
                }
            }
            catch
            {
                // presume no file - so enabled
                WriteEnabled(true);
            }
            return true;
        }

        /// <summary>
        /// Any failure is turned into an ApplicationException, which the Enabled setter relies on
        /// to keep its old state.
        /// </summary>
        private void WriteEnabled(bool aValue)
        {
            try
            {
                FileStream lStream = new FileStream(iSettingsPath, FileMode.Create, FileAccess.Write);
                using (StreamWriter lWriter = new StreamWriter(lStream))
                {
                    lWriter.Write(aValue ? "enabled" : "disabled");
                    lWriter.Close();
                }
            }
            catch
            {
                throw new ApplicationException("Unable to save playlists settings");
            }
        }

    }
}
