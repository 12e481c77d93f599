/*
 * Keeps an in-memory library tree in which NodeItem leaves hold one track's ItemDesc and
 * containers of several kinds hold children. Each builder takes a parent container and a track,
 * looks up by key the container the track belongs in, creates and inserts it under that parent on
 * first use, and then adds the track. Running several builders therefore places one ItemDesc at
 * several places. Ids come from each parent's counter when a node is created, so they follow the
 * order in which tracks are added.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// A track at one place of the library tree.
    /// </summary>
    public class NodeItem : INode
    {
        string iId;
        ItemDesc iDesc;

        public NodeItem(string aId, ItemDesc aDesc)
        {
            iId = aId;
            iDesc = aDesc;
        }

        public string Id
        {
            get
            {
                return iId;
            }
        }

        public ItemDesc Desc
        {
            get
            {
                return iDesc;
            }
        }

        /// <summary>
        /// A leaf always has zero children, and Child below gives null for any index instead of
        /// throwing as NodeContainer.Child does.
        /// </summary>
        public uint ChildCount
        {
            get
            {
                return 0;
            }
        }

        public INode Child(uint aIndex)
        {
            return null;
        }

        public void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    /// <summary>
    /// A named container of the library tree. Child containers are kept in order of name and
    /// found again by their key; items stay in the order they were added. Each child's id is
    /// this container's id, "/" and a number given by NewId, so an id names one place.
    /// </summary>
    public class NodeContainer : INode
    {
        string iId;
        string iName;
        /// <summary>
        /// Containers and items share one list: containers are kept in name order among themselves
        /// and items where they were appended, so the two can interleave (see Add).
        /// </summary>
        List<INode> iChildren;
        /// <summary>
        /// The key may differ from Name, since album keys add the artist. Keys are matched
        /// case-sensitively, so "Rock" and "rock" give two genres.
        /// </summary>
        Dictionary<string, NodeContainer> iContainers;
        uint iNextId;

        public NodeContainer(string aId, string aName)
        {
            iId = aId;
            iName = aName;
            iChildren = new List<INode>();
            iContainers = new Dictionary<string, NodeContainer>();
        }

        public string Id
        {
            get
            {
                return iId;
            }
        }

        public string Name
        {
            get
            {
                return iName;
            }
        }

        public uint ChildCount
        {
            get
            {
                return (uint)iChildren.Count;
            }
        }

        /// <summary>
        /// The index must be below ChildCount; a larger one, or one above int.MaxValue that the
        /// cast makes negative, throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public INode Child(uint aIndex)
        {
            return iChildren[(int)aIndex];
        }

        /// <summary>
        /// The counter starts at 0 and is post-incremented, so for a container with id "0"
        /// successive calls give "0/0", "0/1" and so on, never repeating an id.
        /// </summary>
        public string NewId()
        {
            return iId + "/" + iNextId++;
        }

        public NodeContainer Find(string aKey)
        {
            NodeContainer lContainer;
            iContainers.TryGetValue(aKey, out lContainer);
            return lContainer;
        }

        public void Add(string aKey, NodeContainer aContainer)
        {
            // Finds the first child container whose name sorts after the new one, by current
            // culture and ignoring case; items are skipped. With "Blues" and "Rock" present,
            // "jazz" lands before "Rock", while "rock" lands after "Rock", since only a greater
            // name stops the search. With none greater, the container is appended after any items.
            int lIndex = iChildren.FindIndex(c => c is NodeContainer && string.Compare(((NodeContainer)c).Name, aContainer.Name, StringComparison.CurrentCultureIgnoreCase) > 0);
            iChildren.Insert(lIndex < 0 ? iChildren.Count : lIndex, aContainer);
            // The key must be new: the builders call Find first, and Dictionary.Add throws
            // ArgumentException for a key already present.
            iContainers.Add(aKey, aContainer);
        }

        public void Add(NodeItem aItem)
        {
            iChildren.Add(aItem);
        }

        public virtual void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    public class NodeRoot : NodeContainer
    {
        public NodeRoot(string aId, string aName)
            : base(aId, aName)
        {
        }

        /// <summary>
        /// The base body is repeated because here this has static type NodeRoot, so the call binds
        /// to the processor overload that best fits NodeRoot; without the override it would bind
        /// for NodeContainer. The other container kinds below do the same.
        /// </summary>
        public override void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    public class NodeAlbum : NodeContainer
    {
        string iArtist;

        public NodeAlbum(string aId, string aName, string aArtist)
            : base(aId, aName)
        {
            iArtist = aArtist;
        }

        public string Artist
        {
            get
            {
                return iArtist;
            }
        }

        public override void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    public class NodeArtist : NodeContainer
    {
        public NodeArtist(string aId, string aName)
            : base(aId, aName)
        {
        }

        public override void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    public class NodeGenre : NodeContainer
    {
        public NodeGenre(string aId, string aName)
            : base(aId, aName)
        {
        }

        public override void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    public class NodePlaylist : NodeContainer
    {
        public NodePlaylist(string aId, string aName)
            : base(aId, aName)
        {
        }

        public override void Process(INodeProcessor aProcessor)
        {
            aProcessor.Process(this);
        }
    }

    /// <summary>
    /// Adds a track to its album (by album and album artist, else artist) under the container.
    /// </summary>
    public class NodeBuilderAlbum : INodeBuilder
    {
        public void Add(NodeContainer aParent, ItemDesc aDesc)
        {
            string lName = NodeBuilder.Name(aDesc.LibItem.Album);
            // ?? falls back to Artist only when AlbumArtist is null; an empty AlbumArtist is kept
            // and Name turns it into "Unknown", so an empty AlbumArtist with Artist "X" files the
            // album under "Unknown".
            string lArtist = NodeBuilder.Name(aDesc.LibItem.AlbumArtist ?? aDesc.LibItem.Artist);
            // The newline keeps same-titled albums apart: "Hits" by A and "Hits" by B get
            // different keys yet are both shown as "Hits".
            string lKey = lName + "\n" + lArtist;
            NodeContainer lAlbum = aParent.Find(lKey);
            if (lAlbum == null)
            {
                lAlbum = new NodeAlbum(aParent.NewId(), lName, lArtist);
                aParent.Add(lKey, lAlbum);
            }
            // The item's id extends the album's, so album "0/2" gives its tracks "0/2/0", "0/2/1"
            // and so on.
            lAlbum.Add(new NodeItem(lAlbum.NewId(), aDesc));
        }
    }

    /// <summary>
    /// Adds a track to its artist, then to its album there.
    /// </summary>
    public class NodeBuilderArtist : INodeBuilder
    {
        NodeBuilderAlbum iAlbum = new NodeBuilderAlbum();

        public void Add(NodeContainer aParent, ItemDesc aDesc)
        {
            string lName = NodeBuilder.Name(aDesc.LibItem.Artist);
            NodeContainer lArtist = aParent.Find(lName);
            if (lArtist == null)
            {
                lArtist = new NodeArtist(aParent.NewId(), lName);
                aParent.Add(lName, lArtist);
            }
            // Albums are keyed within this artist's container, so an album whose tracks have two
            // artists appears once under each of them.
            iAlbum.Add(lArtist, aDesc);
        }
    }

    /// <summary>
    /// Adds a track to its genre.
    /// </summary>
    public class NodeBuilderGenre : INodeBuilder
    {
        public void Add(NodeContainer aParent, ItemDesc aDesc)
        {
            string lName = NodeBuilder.Name(aDesc.LibItem.Genre);
            NodeContainer lGenre = aParent.Find(lName);
            if (lGenre == null)
            {
                lGenre = new NodeGenre(aParent.NewId(), lName);
                aParent.Add(lName, lGenre);
            }
            lGenre.Add(new NodeItem(lGenre.NewId(), aDesc));
        }
    }

    static class NodeBuilder
    {
        /// <summary>
        /// A missing or empty name is shown as "Unknown".
        /// </summary>
        public static string Name(string aValue)
        {
            // Only null and empty values are replaced; a name made of spaces is kept and becomes a
            // key of its own.
            return string.IsNullOrEmpty(aValue) ? "Unknown" : aValue;
        }
    }
}
