using System;
using System.Xml;
using CyreTro.MediaServer;
using Xunit;

public class XsltExtensionObjectTests
{
    [Fact]
    public void DatesAreComparedWithTheTimeOfCreation()
    {
        XsltExtensionObject lObject = new XsltExtensionObject();
        DateTime lNow = XmlConvert.ToDateTime(lObject.now(), XmlDateTimeSerializationMode.Utc);

        Assert.True(lObject.ispast(lNow.AddMinutes(-1).ToString("o")));
        Assert.False(lObject.isfuture(lNow.AddMinutes(-1).ToString("o")));
        Assert.True(lObject.isfuture(lNow.AddMinutes(1).ToString("o")));
        Assert.False(lObject.ispast(lObject.now()));
        Assert.False(lObject.isfuture(lObject.now()));
        Assert.False(lObject.ispast("not a date"));
        Assert.False(lObject.isfuture("not a date"));
    }
}
