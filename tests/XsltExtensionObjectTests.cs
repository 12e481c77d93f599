/*
 * Checks that XsltExtensionObject's ispast and isfuture compare a date string with the time its
 * now reports. They must accept both UTC round-trip strings and zone-less local times, and answer
 * false to text that is not a date. The class switches TZ to a non-UTC zone for each test and
 * restores it on Dispose.
 */
using System;
using System.Xml;
using CyreTro.MediaServer;
using Xunit;

[CollectionDefinition("Local time zone", DisableParallelization = true)]
public class LocalTimeZone
{
}

/// <summary>
/// Runs on a machine whose local time is not UTC, alone, as the zone is the whole process's.
/// </summary>
[Collection("Local time zone")]
public class XsltExtensionObjectTests : IDisposable
{
    /// <summary>
    /// Captured by the field initializer before the constructor changes it; it may be null, and
    /// restoring null unsets TZ.
    /// </summary>
    string iZone = Environment.GetEnvironmentVariable("TZ");

    public XsltExtensionObjectTests()
    {
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // Clearing the cache makes TimeZoneInfo.Local pick up the new TZ; Dispose does the same on
        // restore.
        TimeZoneInfo.ClearCachedData();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TZ", iZone);
        TimeZoneInfo.ClearCachedData();
    }

    [Fact]
    public void DatesAreComparedWithTheTimeOfCreation()
    {
        XsltExtensionObject lObject = new XsltExtensionObject();
        // now() is read back as UTC, so the offsets below are taken from the same instant.
        DateTime lNow = XmlConvert.ToDateTime(lObject.now(), XmlDateTimeSerializationMode.Utc);

        Assert.True(lObject.ispast(lNow.AddMinutes(-1).ToString("o")));
        Assert.False(lObject.isfuture(lNow.AddMinutes(-1).ToString("o")));
        Assert.True(lObject.isfuture(lNow.AddMinutes(1).ToString("o")));
        // The "s" format has no zone, so this passes only if the string is read as local time;
        // read as UTC it would land hours away.
        Assert.True(lObject.isfuture(lNow.ToLocalTime().AddMinutes(1).ToString("s")));
        // A date equal to now is neither past nor future, so both comparisons are strict.
        Assert.False(lObject.ispast(lObject.now()));
        Assert.False(lObject.isfuture(lObject.now()));
        Assert.False(lObject.ispast("not a date"));
        Assert.False(lObject.isfuture("not a date"));
    }
}
