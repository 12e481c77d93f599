/*
 * Builds a small iTunes library XML in a new user data folder, with one file of random bytes per
 * track, and checks how it is browsed and served. NewRoot writes the library and an
 * itunes.settings file naming it as enabled. The first test runs the library through a whole
 * BrowseableRoot and downloads a track. The second starts an ItunesManager on its own and checks
 * range requests and an unknown track id. The third builds the tree straight from the XML with
 * ItunesManager.Build and checks its grouping and order without any server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CyreTro.MediaServer;
using Itunes;
using Xunit;

public class ItunesTests
{
    /// <summary>
    /// A new user data folder holding a library of three tracks (files of their own) and two
    /// playlists, saved as the enabled library.
    /// </summary>
    static string NewRoot(out string aLibrary)
    {
        // The folder is created here because Log.Initialise and the track files below write into
        // it.
        string lRoot = TestServer.UseNewUserData();
        Directory.CreateDirectory(lRoot);
        Log.Initialise(lRoot, "Test", "Itunes");
        // Track 102 is written before 101, so the order the tests expect comes from track number
        // and name, not from the order in the file. The sizes of 20000, 10000 and 3000 bytes let
        // the range test tell the files apart.
        string lTracks = Track(lRoot, 102, "Second Song", "Alpha Band", "Early Days", "Rock", "AAC audio file", 2, 20000)
            + Track(lRoot, 101, "First Song", "Alpha Band", "Early Days", "Rock", "MPEG audio file", 1, 10000)
            + Track(lRoot, 103, "Quiet Piece", "Beta Trio", "Nocturnes", "Jazz", "WAV audio file", 1, 3000);
        // Only the "Library" playlist carries the Master key, which the grouping test expects to
        // be left out. "Evening" lists 103 before 101 so that its kept order can be checked.
        string lPlaylists = Playlist("Library", "<key>Master</key><true/>", 101, 102, 103) + Playlist("Evening", "", 103, 101);
        aLibrary = Path.Combine(lRoot, "iTunes Music Library.xml");
        File.WriteAllText(aLibrary, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>Tracks</key><dict>" + lTracks + "</dict><key>Playlists</key><array>" + lPlaylists + "</array></dict></plist>");
        // The settings are the word enabled, then the library path on the next line.
        File.WriteAllText(Path.Combine(lRoot, "itunes.settings"), "enabled\n" + aLibrary);
        return lRoot;
    }

    static string Track(string aFolder, int aId, string aName, string aArtist, string aAlbum, string aGenre, string aKind, int aNumber, int aBytes)
    {
        // The file is named after the track, so track names here must be valid file names.
        string lFile = Path.Combine(aFolder, aName + ".bin");
        byte[] lBytes = new byte[aBytes];
        // Seeding Random with the track id gives each track its own bytes, and the same bytes on
        // every run.
        new Random(aId).NextBytes(lBytes);
        File.WriteAllBytes(lFile, lBytes);
        // The fixed Total Time of 200500 and Bit Rate of 256 are expected back as a.duration "200"
        // and a.bitrate "256000". Location is the file's absolute file URI.
        return string.Format("<key>{0}</key><dict><key>Track ID</key><integer>{0}</integer><key>Name</key><string>{1}</string><key>Artist</key><string>{2}</string><key>Album</key><string>{3}</string><key>Genre</key><string>{4}</string><key>Kind</key><string>{5}</string><key>Track Number</key><integer>{6}</integer><key>Total Time</key><integer>200500</integer><key>Bit Rate</key><integer>256</integer><key>Location</key><string>{7}</string></dict>",
            aId, aName, aArtist, aAlbum, aGenre, aKind, aNumber, new Uri(lFile).AbsoluteUri);
    }

    static string Playlist(string aName, string aMaster, params int[] aTrackIds)
    {
        // aMaster is spliced in as raw plist markup between the name and the items, and is empty
        // for an ordinary playlist.
        return "<dict><key>Name</key><string>" + aName + "</string>" + aMaster + "<key>Playlist Items</key><array>"
            + string.Concat(aTrackIds.Select(i => "<dict><key>Track ID</key><integer>" + i + "</integer></dict>")) + "</array></dict>";
    }

    static IEnumerable<string> Names(IEnumerable<IItem> aItems)
    {
        // Containers give their Name and media their a.title. Any other IItem would fail the cast.
        return aItems.Select(i => i is IContainer ? ((IContainer)i).Name : ((IMedia)i).Metadata["a.title"]);
    }

    [Fact]
    public void LibraryTrackIsBrowsedAndServed()
    {
        string lLibrary;
        string lRoot = NewRoot(out lLibrary);
        Presentation lPresentation = new Presentation(new PageMain());
        BrowseableRoot lBrowseable = new BrowseableRoot("Test Itunes", new AdapterList(127).Adapter, lRoot, "file:///nonexistent", new TestServer.DeviceManager(), new TestServer.NetworkManager(), lPresentation);
        lBrowseable.Start();
        // Start does not wait for the library to load, so this polls until an "itunes" child shows
        // up under the root.
        TestServer.WaitFor(() => lBrowseable.Children("0").Any(i => i.Id == "itunes"));

        // Albums come sorted by name, so the first one is "Early Days".
        IContainer lAlbum = (IContainer)lBrowseable.Children("itunes/albums").First();
        Assert.Equal("Early Days", lAlbum.Name);
        Assert.Equal("Alpha Band", lAlbum.Artist);
        // The album's last child is the track numbered 2, "Second Song", which is the AAC track,
        // so a.codec is expected to be "aac".
        IMedia lTrack = (IMedia)lBrowseable.Children(lAlbum.Id).Last();
        Assert.Equal(lAlbum.Id, lTrack.ParentId);
        Dictionary<string, string> lExpected = new Dictionary<string, string>
        {
            { "a.title", "Second Song" }, { "a.artist", "Alpha Band" }, { "a.album", "Early Days" }, { "a.genre", "Rock" },
            { "a.track", "2" }, { "a.duration", "200" }, { "a.bitrate", "256000" }, { "a.codec", "aac" },
        };
        // a.uri is left out of the dictionary because its port varies; it is checked on its own
        // below.
        Assert.Equal(lExpected, lTrack.Metadata.Where(m => m.Key != "a.uri").ToDictionary(m => m.Key, m => m.Value));
        Assert.StartsWith("http://127.0.0.1:", lTrack.Metadata["a.uri"]);
        using (WebClient lClient = new WebClient())
        {
            // The served body must match the track's file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(lRoot, "Second Song.bin")), lClient.DownloadData(lTrack.Metadata["a.uri"]));
        }
        lBrowseable.Dispose();
        lPresentation.Dispose();
    }

    /// <summary>
    /// GetResponse throws WebException for an error status such as 404. Returning e.Response lets a
    /// test read that status. The result is null when there was no response at all.
    /// </summary>
    static HttpWebResponse Get(string aUri, Action<HttpWebRequest> aSetup)
    {
        HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(aUri);
        aSetup(lRequest);
        try
        {
            return (HttpWebResponse)lRequest.GetResponse();
        }
        catch (WebException e)
        {
            return (HttpWebResponse)e.Response;
        }
    }

    /// <summary>
    /// The body is read before the status is checked. Disposing the response at the end closes its
    /// stream.
    /// </summary>
    static void AssertPartial(HttpWebResponse aResponse, string aContentRange, IEnumerable<byte> aBytes)
    {
        using (aResponse)
        using (MemoryStream lBody = new MemoryStream())
        {
            aResponse.GetResponseStream().CopyTo(lBody);
            Assert.Equal(HttpStatusCode.PartialContent, aResponse.StatusCode);
            Assert.Equal(aContentRange, aResponse.Headers["Content-Range"]);
            Assert.Equal(aBytes, lBody.ToArray());
        }
    }

    [Fact]
    public void RangeGetsJustItsBytesAndUnknownTrackNotFound()
    {
        string lLibrary;
        string lRoot = NewRoot(out lLibrary);
        byte[] lFile = File.ReadAllBytes(Path.Combine(lRoot, "First Song.bin"));
        using (ItunesManager lManager = new ItunesManager(lRoot, null))
        {
            lManager.Start();
            // Metadata("itunes") turns non-null once the library has loaded.
            TestServer.WaitFor(() => lManager.Metadata("itunes") != null);
            // Playlist 0 is "Evening", because the master playlist is left out, and its last track
            // is "First Song" (101), the 10000-byte file.
            string lUri = ((IMedia)lManager.Children("itunes/playlists/0").Last()).Metadata["a.uri"];

            // AddRange(100, 199) asks for bytes 100 to 199 inclusive: 100 bytes, reported as
            // "bytes 100-199/10000".
            AssertPartial(Get(lUri, r => r.AddRange(100, 199)), "bytes 100-199/10000", lFile.Skip(100).Take(100));
            // An open-ended range from 9990 gives the last ten bytes, 9990 to 9999.
            AssertPartial(Get(lUri, r => r.AddRange(9990)), "bytes 9990-9999/10000", lFile.Skip(9990));
            // Swaps the track id at the end of the URI for 999, which no track has.
            using (HttpWebResponse lResponse = Get(lUri.Substring(0, lUri.LastIndexOf('/') + 1) + "999", r => { }))
            {
                Assert.Equal(HttpStatusCode.NotFound, lResponse.StatusCode);
            }
        }
    }

    [Fact]
    public void TracksAreGroupedByAlbumArtistGenreAndPlaylist()
    {
        string lLibrary;
        NewRoot(out lLibrary);
        NodeBrowseable lTree = new NodeBrowseable(ItunesManager.Build(new ItunesLibrary(lLibrary)), "0", "http://host/itunes/");
        Func<string, IEnumerable<IItem>> lChildren = aId => lTree.Children(aId);
        // Gives the id of the child at aIndex under aId.
        Func<string, int, string> lChild = (aId, aIndex) => lChildren(aId).ElementAt(aIndex).Id;

        Assert.Equal(new[] { "Albums", "Artists", "Genres", "Playlists" }, Names(lChildren("itunes")));
        Assert.Equal(new[] { "Early Days", "Nocturnes" }, Names(lChildren("itunes/albums")));
        // Album containers carry their artist.
        Assert.Equal(new[] { "Alpha Band", "Beta Trio" }, lChildren("itunes/albums").Select(a => ((IContainer)a).Artist));
        Assert.Equal(new[] { "First Song", "Second Song" }, Names(lChildren(lChild("itunes/albums", 0))));
        Assert.Equal(new[] { "Alpha Band", "Beta Trio" }, Names(lChildren("itunes/artists")));
        // Under an artist come that artist's albums. Beta Trio has just one.
        Assert.Equal("Beta Trio", ((IContainer)lChildren(lChild("itunes/artists", 1)).Single()).Artist);
        Assert.Equal(new[] { "Quiet Piece" }, Names(lChildren(lChild(lChild("itunes/artists", 1), 0))));
        // Genres are sorted by name, so index 1 is "Rock".
        Assert.Equal(new[] { "Jazz", "Rock" }, Names(lChildren("itunes/genres")));
        Assert.Equal(new[] { "First Song", "Second Song" }, Names(lChildren(lChild("itunes/genres", 1))));
        // the playlist of the whole library is left out; the others keep their order
        Assert.Equal(new[] { "Evening" }, Names(lChildren("itunes/playlists")));
        Assert.Equal(new[] { "Quiet Piece", "First Song" }, Names(lChildren(lChild("itunes/playlists", 0))));

        // one track at four places: four ids, one URI
        IEnumerable<IMedia> lFirst = new[] { lChild("itunes/albums", 0), lChild(lChild("itunes/artists", 0), 0), lChild("itunes/genres", 1), lChild("itunes/playlists", 0) }
            .SelectMany(lChildren).OfType<IMedia>().Where(m => m.Metadata["a.title"] == "First Song").ToList();
        Assert.Equal(4, lFirst.Select(m => m.Id).Distinct().Count());
        Assert.Equal(new[] { "http://host/itunes/101" }, lFirst.Select(m => m.Metadata["a.uri"]).Distinct());
    }
}
