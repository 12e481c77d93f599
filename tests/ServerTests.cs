/*
 * Checks that a Server started in a fresh user data folder serves its presentation on loopback,
 * refuses a second Server with an "already running" error while the first is alive, and writes a
 * log. It then checks that a Server built after the first is disposed keeps the UDN stored in
 * udn.settings. XDG_DATA_HOME is left as TestServer set it, so the later Server reads and writes
 * the same folder.
 */
using System;
using System.IO;
using CyreTro.MediaServer;
using Xunit;

public class ServerTests
{
    [Fact]
    public void StartsStopsAndKeepsItsUdn()
    {
        string lUdn;
        using (TestServer lServer = new TestServer("Server", "file:///nonexistent"))
        {
            lUdn = lServer.Udn;
            Assert.StartsWith("http://127.0.0.1:", lServer.Server.PresentationUri);
            // The refused Server is never disposed, so its share of the instance mutex lingers
            // until the collection below.
            ApplicationException lError = Assert.Throws<ApplicationException>(() => new Server("file:///nonexistent", "Test", "http://localhost/", "Server", "http://localhost/model", lServer.Presentation, null));
            Assert.Equal(CyreTro.Xen.Environment.AppName + " is already running", lError.Message);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(lServer.Root, "Log")));
        }
        // the refused Server's handle on the instance mutex, and the log file, go with the garbage
        Log.Initialise(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "Test", "Elsewhere");
        // Collecting and waiting for finalizers releases what the refused Server held, so the
        // Server built below is not refused in turn.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        PageMain lPage = new PageMain();
        Presentation lPresentation = new Presentation(lPage);
        Server lAgain = new Server("file:///nonexistent", "Test", "http://localhost/", "Server", "http://localhost/model", lPresentation, null);
        // Equality shows the new Server reused the stored UDN rather than writing a fresh one.
        Assert.Equal(lUdn, File.ReadAllText(Path.Combine(CyreTro.Xen.Environment.UserDataPath, "udn.settings")));
        lAgain.Dispose();
        lPresentation.Dispose();
    }
}
