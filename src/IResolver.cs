/*
 * Declares a lookup that returns an XmlResolver for a given type string.
 */
using System.Xml;

namespace CyreTro.MediaServer
{
    public interface IResolver
    {
        System.Xml.XmlResolver XmlResolver(string aType);
    }
}
