/*
 * Stores per-plugin caches on disk and serves cached artwork through the resource interface.
 * Persistor keeps one PluginCache per key under a "Cache" folder and routes each resource request
 * by the first segment of its path. Each PluginCache holds an Active tree and a Replacement tree,
 * each with Artwork and Metadata folders, plus a plugin.settings file that holds the enabled flag.
 * Replacement content has to be created with CreateReplacement before ActivateReplacement moves it
 * over Active, under a mutex that WriteResource also takes. Metadata and artwork files are named
 * by the MD5 hex of their key or source URI.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Drawing.Imaging;
using System.Net;
using CyreTro.Net.Core;
using CyreTro.Net.Device;

namespace CyreTro.MediaServer
{
    class PluginCache : IPluginCache, IResourceManager
    {
        /// <summary>
        /// Appears in every image URI this cache hands out, so it has to match the key Persistor
        /// uses to route requests back to this instance.
        /// </summary>
        private string iKey;
        private string iPath;
        private string iActiveRoot;
        private string iActiveArtwork;
        private string iActiveMetadata;
        private string iReplacementRoot;
        private string iReplacementArtwork;
        private string iReplacementMetadata;
        private string iSettings;
        /// <summary>
        /// Serialises the folder swap in ActivateReplacement against artwork reads in
        /// WriteResource.
        /// </summary>
        private Mutex iMutex;
        private bool iEnabled;
        /// <summary>
        /// True only when the plugin folder already existed at construction.
        /// </summary>
        private bool iHasSettings;
        /// <summary>
        /// Null until an Active folder exists or a replacement has been activated.
        /// </summary>
        private Cache iActive;
        /// <summary>
        /// Non-null only between CreateReplacement and ActivateReplacement.
        /// </summary>
        private Cache iReplacement;


        public PluginCache(string aKey, string aPath)
        {
            iKey = aKey;
            iPath = aPath;
            iActiveRoot = Path.Combine(iPath, "Active");
            iActiveArtwork = Path.Combine(iActiveRoot, "Artwork");
            iActiveMetadata = Path.Combine(iActiveRoot, "Metadata");
            iReplacementRoot = Path.Combine(iPath, "Replacement");
            iReplacementArtwork = Path.Combine(iReplacementRoot, "Artwork");
            iReplacementMetadata = Path.Combine(iReplacementRoot, "Metadata");

            iSettings = Path.Combine(iPath, "plugin.settings");
            iEnabled = false;
            iHasSettings = false;
            // An existing folder means the plugin was seen before, so its settings are loaded. A
            // new folder starts with the plugin disabled and HasSettings false.
            if (Directory.Exists(iPath))
            {
                ReadSettings();
                iHasSettings = true;
            }
            else
            {
                Directory.CreateDirectory(iPath);
            }

            // clear any old partial replacement data
            if (Directory.Exists(iActiveRoot))
            {
                // Active is wrapped only if its folder exists; otherwise the Active property stays
                // null.
                iActive = new Cache(this, ECacheType.Active);
            }
            if (Directory.Exists(iReplacementRoot))
            {
                // Removing a leftover replacement is what lets CreateReplacement succeed later
                // instead of throwing.
                Directory.Delete(iReplacementRoot, true);
            }

            iMutex = new Mutex();
        }

        #region Settings

        /// <summary>
        /// Lines have the form "name value", split on a single space. Only "enabled" is used, and
        /// bool.TryParse leaves iEnabled false when the value does not parse.
        /// </summary>
        private void ReadSettings()
        {
            // Writing the default file first keeps the open below from failing when the folder
            // exists but the file does not.
            if (!File.Exists(iSettings))
            {
                WriteSettings();
            }
            using (StreamReader lReader = new StreamReader(new FileStream(iSettings, FileMode.Open, FileAccess.Read)))
            {
                while (true)
                {
                    string lLine = lReader.ReadLine();
                    if (lLine == null)
                    {
                        break;
                    }
                    string[] lParts = lLine.Split(' ');
                    if (lParts.Length == 2)
                    {
                        if (lParts[0] == "enabled")
                        {
                            bool.TryParse(lParts[1], out iEnabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes "enabled True" or "enabled False", which bool.TryParse reads back without regard
        /// to case. A failed write is ignored, which leaves the in-memory flag changed and the file
        /// unchanged.
        /// </summary>
        private void WriteSettings()
        {
            try
            {
                using (StreamWriter lWriter = new StreamWriter(new FileStream(iSettings, FileMode.Create, FileAccess.Write)))
                {
                    lWriter.WriteLine("enabled " + iEnabled);
                    lWriter.Close();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region IPluginCache implementation

        public bool HasSettings
        {
            get
            {
                return iHasSettings;
            }
        }

        public ICache Active
        {
            get
            {
                return iActive;
            }
        }

        public ICache Replacement
        {
            get
            {
                return iReplacement;
            }
        }

        /// <summary>
        /// Throws if a Replacement folder already exists, so only one replacement can be built at a
        /// time. Otherwise it creates the tree and a Cache bound to the Replacement paths.
        /// </summary>
        public void CreateReplacement()
        {
            if (Directory.Exists(iReplacementRoot))
            {
                throw new ApplicationException("Cache error - replacement cache already exists");
            }
            Directory.CreateDirectory(iReplacementRoot);
            Directory.CreateDirectory(iReplacementArtwork);
            Directory.CreateDirectory(iReplacementMetadata);
            iReplacement = new Cache(this, ECacheType.Replacement);
        }

        /// <summary>
        /// Throws unless CreateReplacement ran first. Inside the mutex, the order is: delete
        /// Active, move Replacement into its place, then swap the in-memory objects. The swap
        /// happens even when a disk step fails.
        /// </summary>
        public void ActivateReplacement()
        {
            if (iReplacement == null)
            {
                throw new ApplicationException("Cache error - replacement does not exist");
            }
            iMutex.WaitOne();
            try
            {
                try
                {
                    // On the first activation there is no Active folder. The delete then fails
                    // with DirectoryNotFoundException, which is an IOException, so it is only
                    // logged.
                    Directory.Delete(iActiveRoot, true);
                }
                catch (System.IO.IOException)
                {
                    Log.Write("persistor", "IO Exception on delete in ActivateReplacement");
                }
                try
                {
                    Directory.Move(iReplacementRoot, iActiveRoot);
                }
                catch (System.IO.IOException)
                {
                    Log.Write("persistor", "IO Exception on move in ActivateReplacement");
                }
                // The same Cache object is kept and retargeted, so anyone holding the Replacement
                // reference now reads Active paths.
                iReplacement.Update(ECacheType.Active);
                iActive = iReplacement;
                iReplacement = null;
            }
            finally
            {
                iMutex.ReleaseMutex();
            }
        }

        #endregion

        #region IResourceManager implementation
        /// <summary>
        /// aUriTail is "name" or "name?size=N". For example, "abc?size=100" gives file "abc" and
        /// size 100. Only a query named exactly "size" is read, and a value that is not a number
        /// leaves 0, which means the unscaled image.
        /// </summary>
        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter)
        {
            Log.Write("persistor", "write {0}", aUriTail);

            // size optional as we may return any type of image if required size not found
            uint lSize = 0;

            string[] parts = aUriTail.Split(new char[] { '?' }, 2);
            string lFileName = parts[0];
            if (parts.Length == 2)
            {
                parts = parts[1].Split(new char[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    if (parts[0] == "size")
                    {
                        try
                        {
                            lSize = UInt32.Parse(parts[1]);
                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
            }

            iMutex.WaitOne();
            try
            {
                string lPath = Path.Combine(iActiveArtwork, lFileName);
                // A request name can hold ".." and climb out of the folder, so the resolved full
                // path has to stay under Artwork. If it does not, the throw lands in the catch
                // below and nothing is written.
                if (!IsInActiveArtwork(lPath))
                {
                    throw new UnauthorizedAccessException("Resource outside artwork folder: " + lFileName);
                }
                // A missing file, or one System.Drawing cannot decode, throws here or in
                // FromStream. The outer catch swallows it, and aWriter receives nothing.
                byte[] bytes = File.ReadAllBytes(lPath);
                using (MemoryStream lStream = new MemoryStream(bytes))
                {
                    using (System.Drawing.Image lImage = System.Drawing.Image.FromStream(lStream))
                    {
                        // If resizing fails, the original file bytes read above are sent instead.
                        try
                        {
                        bytes = GetImageBytes(lImage, lSize);
                        }
                        catch
                        {
                        }
                        // The MIME type comes from the decoded image, because the cached files are
                        // hash names with no extension.
                        string lMimeType = GetImageMimeType(lImage);
                        aWriter.WriteResourceBegin(bytes.Length, lMimeType);
                        aWriter.WriteResource(bytes, bytes.Length);
                        aWriter.WriteResourceEnd();
                    }
                }
            }
            catch
            {
            }
            iMutex.ReleaseMutex();
        }

        /// <summary>
        /// Appending a separator to the base path stops a sibling folder whose name starts with
        /// "Artwork" from passing. For example, "../Metadata/x" resolves under Active/Metadata and
        /// fails. The comparison ignores case.
        /// </summary>
        private bool IsInActiveArtwork(string aPath)
        {
            string lBase = Path.GetFullPath(iActiveArtwork).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string lFull = Path.GetFullPath(aPath);
            return lFull.StartsWith(lBase, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region IPluginCacheExtension

        public DateTime CreationTime(ECacheType aType)
        {
            string lRoot = PathRoot(aType);
            DirectoryInfo di = new DirectoryInfo(lRoot);
            return di.CreationTime;
        }

        /// <summary>
        /// Any type other than Active maps to the Replacement paths; the two helpers below follow
        /// the same rule.
        /// </summary>
        private string PathRoot(ECacheType aType)
        {
            return (aType == ECacheType.Active? iActiveRoot : iReplacementRoot);
        }

        private string PathArtwork(ECacheType aType)
        {
            return (aType == ECacheType.Active ? iActiveArtwork : iReplacementArtwork);
        }

        private string PathMetadata(ECacheType aType)
        {
            return (aType == ECacheType.Active ? iActiveMetadata : iReplacementMetadata);
        }

        /// <summary>
        /// Looks up the file named by the MD5 hex of the key in the Metadata folder of the given
        /// type. A missing or unreadable file gives null, not an exception.
        /// </summary>
        public string Read(string aKey, ECacheType aType)
        {
            Log.Write("persistor", "read {0}", aKey);
            string lPath = PathMetadata(aType);
            lPath = Path.Combine(lPath, aKey.Hash());
            try
            {
                using (StreamReader lReader = new StreamReader(lPath))
                {
                    return lReader.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Overwrites any earlier value for the key. Errors are ignored, for example when the
        /// Metadata folder does not exist, so a later Read of that key gives null.
        /// </summary>
        public void Write(string aKey, string aValue, ECacheType aType)
        {
            Log.Write("persistor", "write {0}", aKey);
            string lPath = PathMetadata(aType);
            lPath = Path.Combine(lPath, aKey.Hash());
            try
            {
                using (StreamWriter lWriter = new StreamWriter(lPath))
                {
                    lWriter.Write(aValue);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gives a URI only when a non-empty file for this URI's hash exists. The URI has the form
        /// "/cache/{key}/{hash}?size=0", where size 0 asks WriteResource for the unscaled image.
        /// </summary>
        public string GetImageUri(string aUri, ECacheType aType)
        {
            string lHash = aUri.Hash();
            
            string lPath = PathArtwork(aType);
            lPath = Path.Combine(lPath, lHash);

            return GetImageUriFromHashAndPath(lHash, lPath);
        }

        /// <summary>
        /// A missing file makes FileInfo.Length throw, and a zero-length file fails the test. Both
        /// give null.
        /// </summary>
        private string GetImageUriFromHashAndPath(string aHash, string aPath)
        {
            try
            {
                FileInfo fi = new FileInfo(aPath);
                if (fi.Length > 0)
                {
                    return "/cache/" + iKey + "/" + aHash + "?size=0";
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Downloads only when no file for the hash exists in this cache yet. A Replacement cache
        /// first reuses a non-empty copy from Active. The result is a URI from
        /// GetImageUriFromHashAndPath, which is null when the file is empty or missing.
        /// </summary>
        public string WriteImage(string aUri, ECacheType aType)
        {
            string lHash = aUri.Hash();

            string lPath = PathArtwork(aType);
            lPath = Path.Combine(lPath, lHash);
            if (!File.Exists(lPath))
            {
                if (aType == ECacheType.Replacement)
                {
                    // try the active
                    string lActivePath = PathArtwork(ECacheType.Active);
                    lActivePath = Path.Combine(lActivePath, lHash);
                    if (File.Exists(lActivePath))
                    {
                        FileInfo fi = new FileInfo(lActivePath);
                        if (fi.Length > 0)
                        {
                            // File.Copy is called without overwrite, which the File.Exists check
                            // above makes possible, because the target is not there yet.
                            File.Copy(lActivePath, lPath);
                            return GetImageUriFromHashAndPath(lHash, lPath);
                        }
                    }
                }

                Log.Write("persistor", "write image {0}", aUri);
                try
                {
                    using (WebClient lWebClient = new WebClient())
                    {
                        lWebClient.DownloadFile(aUri, lPath);
                    }
                }
                catch
                {
                    // After a failed download an empty file is created. On later calls to this
                    // cache the File.Exists check skips the hash, so the download is not retried,
                    // and GetImageUri keeps returning null for it.
                    try
                    {
                        using (FileStream lStream = new FileStream(lPath, FileMode.Create))
                        {
                            lStream.Close();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return GetImageUriFromHashAndPath(lHash, lPath);
        }

        /// <summary>
        /// Fits the longer side to aSize and keeps the aspect ratio; a square image gets aSize on
        /// both sides. For example, 400x200 at size 100 gives 100x50, and 200x400 gives 50x100.
        /// Sizes larger than the image scale it up.
        /// </summary>
        private byte[] GetImageBytes(System.Drawing.Image aImage, uint aSize)
        {
            uint lWidth = aSize;
            uint lHeight = aSize;
                if (aImage.Width > aImage.Height)
                {
                    lWidth = aSize;
                    lHeight = (uint)(aSize * ((float)aImage.Height / aImage.Width));
                }
                else if (aImage.Height > aImage.Width)
                {
                    lWidth = (uint)(aSize * ((float)aImage.Width / aImage.Height));
                    lHeight = aSize;
                }
            // Size 0, or a size equal to the current dimensions, re-encodes the image unchanged in
            // its own format instead of making a thumbnail.
            if (aSize == 0 || lWidth == aImage.Width && lHeight == aImage.Height)
            {
                using (MemoryStream lBufferStream = new MemoryStream())
                {
                    aImage.Save(lBufferStream, aImage.RawFormat);
                    return lBufferStream.ToArray();
                }
            }
            else
            {
                using (MemoryStream lBufferStream = new MemoryStream())
                {
                    using (System.Drawing.Image lThumbnail = aImage.GetThumbnailImage((int)lWidth, (int)lHeight, null, IntPtr.Zero))
                    {
                        lThumbnail.Save(lBufferStream, aImage.RawFormat);
                    }
                    return lBufferStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Matches the format's GUID. Exif and Jpeg both give image/jpeg, and MemoryBmp gives
        /// image/bmp. Any other format gives "image/unknown".
        /// </summary>
        private static string GetImageMimeType(System.Drawing.Image aImage)
        {
            string lMimeType = "image/unknown";
            try
            {
                Guid lId = aImage.RawFormat.Guid;
                if (lId == ImageFormat.Png.Guid)
                {
                    lMimeType = "image/png";
                }
                else if (lId == ImageFormat.Bmp.Guid)
                {
                    lMimeType = "image/bmp";
                }
                else if (lId == ImageFormat.Emf.Guid)
                {
                    lMimeType =  "image/x-emf";
                }
                else if (lId == ImageFormat.Exif.Guid)
                {
                    lMimeType =  "image/jpeg";
                }
                else if (lId == ImageFormat.Gif.Guid)
                {
                    lMimeType =  "image/gif";
                }
                else if (lId == ImageFormat.Icon.Guid)
                {
                    lMimeType =  "image/ico";
                }
                else if (lId == ImageFormat.Jpeg.Guid)
                {
                    lMimeType =  "image/jpeg";
                }
                else if (lId == ImageFormat.MemoryBmp.Guid)
                {
                    lMimeType =  "image/bmp";
                }
                else if (lId == ImageFormat.Tiff.Guid)
                {
                    lMimeType =  "image/tiff";
                }
                else if (lId == ImageFormat.Wmf.Guid)
                {
                    lMimeType =  "image/wmf";
                }
            }
            catch
            {
            }
            return lMimeType;
        }

        public bool Enabled
        {
            get
            {
                return iEnabled;
            }
            // The settings file is written only when the value actually changes.
            set 
            {
                if (iEnabled != value)
                {
                    iEnabled = value;
                    WriteSettings();
                }
            }
        }

        #endregion


    }

    /// <summary>
    /// Every key in iCaches is also the name of that cache's folder under iPath.
    /// </summary>
    class Persistor : IPersistor, IResourceManager
    {
        private string iPath;
        private Dictionary<string, PluginCache> iCaches;

        public Persistor(string aRoot)
        {
            iPath = Path.Combine(aRoot, "Cache");
            iCaches = new Dictionary<string,PluginCache>();
            if (!Directory.Exists(iPath))
            {
                Directory.CreateDirectory(iPath);
            }
        }

        #region IResourceManager implementation

        /// <summary>
        /// The first '/' splits the tail into a cache key and the rest. A tail with no '/', or a
        /// key that was never passed to Create in this run, is ignored and nothing is written, even
        /// if its folder exists on disk.
        /// </summary>
        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter)
        {
            string[] parts = aUriTail.Split(new char[] { '/' }, 2);
            PluginCache lCache;
            if (parts.Length == 2)
            {
                iCaches.TryGetValue(parts[0], out lCache);
                if (lCache != null)
                {
                    lCache.WriteResource(parts[1], aIpAddress, aLanguageList, aWriter);
                }
            }
        }
	
        #endregion

        /// <summary>
        /// Repeated calls with one key return the same PluginCache, so all users of a key share its
        /// mutex and its flags.
        /// </summary>
        public IPluginCache Create(string aKey)
        {
            PluginCache lCache;
            iCaches.TryGetValue(aKey, out lCache);
            if (lCache == null)
            {
                lCache = new PluginCache(aKey, Path.Combine(iPath, aKey));
                iCaches.Add(aKey, lCache);
            }
            return lCache;
        }

        public void Delete(string aKey)
        {
            string lPath = Path.Combine(iPath, aKey);
            // A missing folder makes this throw before the dictionary entry is removed.
            Directory.Delete(lPath, true);
            iCaches.Remove(aKey);
        }
    }
}
