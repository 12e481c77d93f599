/*
 * Pairs an ItunesLibraryItem with a string id; as a struct, it is copied by value.
 */
using CyreTro.Net.Device;
using CyreTro.MediaServer;
using Itunes;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace CyreTro.MediaServer
{
    public struct ItemDesc
    {
        public ItunesLibraryItem LibItem;
        public string Id;
    }
}
