/*
 * An immutable browse container that holds the id, parent id, name, artist, description and
 * artwork it was built with. Any of them may be null, and a non-null artist marks it as an album.
 */
using System;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// A browse container; a non-null artist makes it a music album.
    /// </summary>
    public class Container : IContainer
    {
        string iId;
        string iParentId;
        string iName;
        /// <summary>
        /// Set only for album nodes, which are the only ones NodeBrowseable passes an artist for.
        /// </summary>
        string iArtist;
        string iDescription;
        string iArtwork;

        /// <summary>
        /// No checks are made: every value is stored as given.
        /// </summary>
        public Container(string aId, string aParentId, string aName, string aArtist, string aDescription, string aArtwork)
        {
            iId = aId;
            iParentId = aParentId;
            iName = aName;
            iArtist = aArtist;
            iDescription = aDescription;
            iArtwork = aArtwork;
        }

        public string Id
        {
            get
            {
                return iId;
            }
        }

        public string ParentId
        {
            get
            {
                return iParentId;
            }
        }

        public string Name
        {
            get
            {
                return iName;
            }
        }

        public string Artist
        {
            get
            {
                return iArtist;
            }
        }

        public string Description
        {
            get
            {
                return iDescription;
            }
        }

        public string Artwork
        {
            get
            {
                return iArtwork;
            }
        }
    }
}
