// Stand-in for the iTunes library reader (namespace Itunes): reads an iTunes library XML file's
// tracks and playlists, the property-list parsing handed on to plist-cil.
using System;
using System.Collections.Generic;

namespace Itunes
{
    public class ItunesLibraryItem
    {
    }
}
