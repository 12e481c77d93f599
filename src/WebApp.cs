/*
 * Takes a snapshot of an IPlugin at a given time for display, copying its fields into read-only
 * properties with nulls replaced by empty strings. It adds a Type of "xsl" for PluginXsl plugins
 * and "folder" otherwise, plus a Dormant flag computed against the snapshot time.
 */
using System;

namespace CyreTro.MediaServer
{
    public class WebApp : IWebApp
    {
        string iId;
        string iName;
        uint iPeriod;
        string iDescription;
        string iLink;
        string iArtwork;
        string iType;
        bool iEnabled;
        bool iActive;
        bool iDormant;

        /// <summary>
        /// Maps null to an empty string, so consumers of the snapshot never see null text.
        /// </summary>
        string Safe(string aString)
        {
            if(aString != null)
                return aString;
            else
                return string.Empty;
        }

        public WebApp(IPlugin aPlugin, DateTime aTime)
        {
            iId = Safe(aPlugin.Id);
            iName = Safe(aPlugin.Name);
            iPeriod = aPlugin.Period;
            iDescription = Safe(aPlugin.Description);
            iLink = Safe(aPlugin.Link);
            iArtwork = Safe(aPlugin.Artwork);
            iType = "folder";
            // Only PluginXsl is told apart; every other plugin type counts as a folder.
            if(aPlugin is PluginXsl)
                iType = "xsl";
            iEnabled = aPlugin.Enabled;
            iActive = aPlugin.Active;
            // The plugin is dormant unless a refresh is scheduled and already due. A NextRefresh
            // of 10:00 against a time of 10:05 clears the flag, while a null NextRefresh or one of
            // 10:10 leaves it set.
            iDormant = true;
            DateTime? nextRefresh = aPlugin.NextRefresh;
            if(nextRefresh != null)
            {
                if(nextRefresh.Value <= aTime)
                    iDormant = false;
            }
        }


        #region IWebApp Members

        public string Id
        {
            get
            {
                return iId;
            }
        }

        public string Name
        {
            get
            {
                return iName;
            }
        }

        public uint Period
        {
            get
            {
                return iPeriod;
            }
        }

        public string Description
        {
            get
            {
                return iDescription;
            }
        }

        public string Link
        {
            get
            {
                return iLink;
            }
        }

        public string Artwork
        {
            get
            {
                return iArtwork;
            }
        }

        public string Type
        {
            get
            {
                return iType;
            }
        }

        public bool Enabled
        {
            get
            {
                return iEnabled;
            }
        }

        public bool Active
        {
            get
            {
                return iActive;
            }
        }

        public bool Dormant
        {
            get
            {
                return iDormant;
            }
        }
        #endregion
    }
}
