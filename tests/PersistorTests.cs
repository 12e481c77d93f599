/*
 * Checks Persistor's per-plugin caches. A replacement cache is created, filled with a value and
 * artwork, then made active, which leaves only an Active folder. Cached artwork is then served at
 * a requested size through WriteResource. The test also checks that a path escaping the cache or
 * an unknown cache name gives nothing, that a failed download yields no URI, and that Delete
 * removes the plugin's folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CyreTro.MediaServer;
using CyreTro.Net.Device;
using Xunit;

public class PersistorTests
{
    /// <summary>
    /// Collects what Persistor writes. MimeType stays null when nothing is written, and the tests
    /// read that as "nothing served".
    /// </summary>
    class Writer : IResourceWriter
    {
        public string MimeType;
        public MemoryStream Bytes = new MemoryStream();

        public void WriteResourceBegin(int aTotalBytes, string aMimeType)
        {
            MimeType = aMimeType;
        }

        public void WriteResource(byte[] aData, int aBytes)
        {
            // Only the first aBytes of aData are valid.
            Bytes.Write(aData, 0, aBytes);
        }

        public void WriteResourceEnd()
        {
        }
    }

    static string TempFolder()
    {
        // A GUID in the name gives each run a folder of its own.
        string lPath = Path.Combine(Path.GetTempPath(), "persistor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(lPath);
        Log.Initialise(lPath, "Test", "Persistor");
        return lPath;
    }

    static Writer Get(Persistor aPersistor, string aTail)
    {
        Writer lWriter = new Writer();
        aPersistor.WriteResource(aTail, 0, new List<string>(), lWriter);
        return lWriter;
    }

    [Fact]
    public void ReplacementIsActivatedAndItsArtworkServedScaled()
    {
        string lRoot = TempFolder();
        string lImage = Path.Combine(lRoot, "wide.png");
        // A 400 by 200 image, so scaling to width 100 keeps the 2:1 shape at 100 by 50.
        using (Bitmap lBitmap = new Bitmap(400, 200))
        {
            lBitmap.Save(lImage, ImageFormat.Png);
        }
        string lUri = new Uri(lImage).AbsoluteUri;

        Persistor lPersistor = new Persistor(lRoot);
        IPluginCache lCache = lPersistor.Create("p");
        Assert.Null(lCache.Active);
        lCache.CreateReplacement();
        // A second replacement while one is still pending must throw.
        Assert.Throws<ApplicationException>(() => lCache.CreateReplacement());
        string lArtwork = lCache.Replacement.WriteImage(lUri);
        lCache.Replacement.Write("key", "value");
        lCache.ActivateReplacement();

        Assert.Equal("value", lCache.Active.Read("key"));
        // Artwork is addressed by cache name and URI hash. The size 0 in the returned URI is the
        // one the plugin test later replaces with another size.
        Assert.Equal("/cache/p/" + lUri.Hash() + "?size=0", lArtwork);
        Assert.True(Directory.Exists(Path.Combine(lRoot, "Cache", "p", "Active")));
        Assert.False(Directory.Exists(Path.Combine(lRoot, "Cache", "p", "Replacement")));

        Writer lScaled = Get(lPersistor, "p/" + lUri.Hash() + "?size=100");
        Assert.Equal("image/png", lScaled.MimeType);
        using (Image lResult = Image.FromStream(new MemoryStream(lScaled.Bytes.ToArray())))
        {
            Assert.Equal(100, lResult.Width);
            Assert.Equal(50, lResult.Height);
        }

        // a name that leaves the artwork folder, and an unknown cache, give nothing
        File.WriteAllBytes(Path.Combine(lRoot, "Cache", "p", "Active", "outside.png"), File.ReadAllBytes(lImage));
        // The file does exist, one folder above the artwork. Only the ".." in the name must make
        // the request fail.
        Assert.Null(Get(lPersistor, "p/../outside.png").MimeType);
        Assert.Null(Get(lPersistor, "q/" + lUri.Hash()).MimeType);

        // a failed download is remembered as an empty file and gives no uri
        lCache.CreateReplacement();
        Assert.Null(lCache.Replacement.WriteImage(new Uri(Path.Combine(lRoot, "missing.png")).AbsoluteUri));
        // After a failed download, writing the good URI again still gives the same artwork URI as
        // before.
        Assert.Equal(lArtwork, lCache.Replacement.WriteImage(lUri));

        lPersistor.Delete("p");
        Assert.False(Directory.Exists(Path.Combine(lRoot, "Cache", "p")));
    }
}
