/*
 * Binds one cache type to a PluginCache so that callers can read and write metadata and artwork
 * without passing the type on every call. Every member forwards to the PluginCache together with
 * the stored type.
 */
using System;

namespace CyreTro.MediaServer
{
    class Cache : ICache
    {
        private PluginCache iPluginCache;
        private ECacheType iType;
        public Cache(PluginCache aPluginCache, ECacheType aType)
        {
            iPluginCache = aPluginCache;
            iType = aType;
        }
        /// <summary>
        /// PluginCache.ActivateReplacement calls this when it promotes a replacement, so the same
        /// object then reads and writes the Active folders.
        /// </summary>
        public void Update(ECacheType aType)
        {
            iType = aType;
        }
        public DateTime CreationTime
        {
            get
            {
                return iPluginCache.CreationTime(iType);
            }
        }
        public string Read(string aKey)
        {
            return iPluginCache.Read(aKey, iType);
        }
        public void Write(string aKey, string aValue)
        {
            iPluginCache.Write(aKey, aValue, iType);
        }
        public string GetImageUri(string aUri)
        {
            return iPluginCache.GetImageUri(aUri, iType);
        }
        public string WriteImage(string aUri)
        {
            return iPluginCache.WriteImage(aUri, iType);
        }
    }
}
