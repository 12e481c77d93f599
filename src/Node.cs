using System;

namespace CyreTro.MediaServer
{
    public class NodeItem { }
    public class NodeContainer { }
    public class NodeRoot { }
    public class NodeAlbum { }
    public class NodeArtist { }
    public class NodeGenre { }
    public class NodePlaylist { }
}
