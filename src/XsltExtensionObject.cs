/*
 * Date helpers tied to one instant captured in UTC at construction: now returns it as a round-trip
 * XML date string, and ispast and isfuture compare a parsed date with it.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using CyreTro.Git;
using System.Net.NetworkInformation;

namespace CyreTro.MediaServer
{
    public class XsltExtensionObject
    {
        private DateTime iNow;
        public XsltExtensionObject()
        {
            iNow = DateTime.UtcNow;
        }
        public string now()
        {
            return XmlConvert.ToString(iNow, XmlDateTimeSerializationMode.RoundtripKind);
        }
        /// <summary>
        /// A string that cannot be parsed gives false from both this and isfuture, so a bad date
        /// counts as neither past nor future. A date with no offset is taken as local time before
        /// conversion to UTC.
        /// </summary>
        public bool ispast(string aDateTime)
        {
            try
            {
                DateTime lThen = DateTime.Parse(aDateTime).ToUniversalTime();
                return lThen < iNow;
            }
            catch
            {
            }
            return false;
        }
        public bool isfuture(string aDateTime)
        {
            try
            {
                DateTime lThen = DateTime.Parse(aDateTime).ToUniversalTime();
                return lThen > iNow;
            }
            catch
            {
            }
            return false;
        }
    }
}
