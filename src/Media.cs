using System;
using System.Collections.Generic;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// A browse item whose metadata is added tag by tag.
    /// </summary>
    public class Media : IMedia
    {
        string iId;
        string iParentId;
        Dictionary<string, string> iMetadata;

        public Media(string aId, string aParentId)
        {
            iId = aId;
            iParentId = aParentId;
            iMetadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// A tag given twice keeps its last value.
        /// </summary>
        public void Add(string aName, string aValue)
        {
            iMetadata[aName] = aValue;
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

        public IDictionary<string, string> Metadata
        {
            get
            {
                return iMetadata;
            }
        }
    }
}
