/*
 * Checks that turning the playlist device off withdraws it from the UPnP listing and stores
 * "disabled" in playlists.settings, where "enabled" was stored before.
 */
using System;
using System.IO;
using Xunit;

public class PlaylistTests
{
    [Fact]
    public void SwitchPublishesAndWithdrawsTheDevice()
    {
        using (TestServer lServer = new TestServer("Playlists", "file:///nonexistent"))
        {
            string lName = "Test Playlists Playlists [" + Environment.MachineName + "]";
            string lSettings = Path.Combine(lServer.Root, "playlists.settings");

            Assert.True(UpnpTests.Listed(lName));
            Assert.Equal("enabled", File.ReadAllText(lSettings));

            lServer.Server.PlaylistManagerDeviceEnabled = false;
            Assert.False(UpnpTests.Listed(lName));
            Assert.Equal("disabled", File.ReadAllText(lSettings));
        }
    }
}
