using System;
using System.Xml;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// Picks the resolver for a plugin container's type: "html" pages go through HtmlAgilityPack,
    /// "test" is read as plain text, and anything else is loaded as XML.
    /// </summary>
    class Resolver : IResolver
    {
        public XmlResolver XmlResolver(string aType)
        {
            if (aType == "html")
            {
                return new HapXmlUrlResolver();
            }
            if (aType == "test")
            {
                return new TestXmlUrlResolver();
            }
            return new DefaultXmlUrlResolver();
        }
    }
}
