/*
 * Caches the wrapped browse tree's Metadata and Children answers by id. When the tree raises
 * ContentsChanged, both caches are emptied and then this object raises its own ContentsChanged, so
 * listeners re-query against empty caches. One lock guards both dictionaries and stays held while
 * the wrapped tree is asked, so cache misses are served one at a time.
 */
using System;
using System.Collections.Generic;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// Keeps the answers of the wrapped tree per id until it reports a change, which is passed on
    /// after the answers are dropped.
    /// </summary>
    class BrowseableMemoryCache : IBrowseable
    {
        IBrowseable iBrowseable;
        Dictionary<string, IItem> iMetadata;
        Dictionary<string, IEnumerable<IItem>> iChildren;
        object iLock;

        public BrowseableMemoryCache(IBrowseable aBrowseable)
        {
            iBrowseable = aBrowseable;
            iMetadata = new Dictionary<string, IItem>();
            iChildren = new Dictionary<string, IEnumerable<IItem>>();
            iLock = new object();
            iBrowseable.ContentsChanged += EventBrowseableContentsChanged;
        }

        void EventBrowseableContentsChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                iMetadata.Clear();
                iChildren.Clear();
            }
            // Raised after the lock is released, so handlers do not run while the caches are
            // locked.
            if (ContentsChanged != null)
            {
                ContentsChanged(this, e);
            }
        }

        public IItem Metadata(string aId)
        {
            lock (iLock)
            {
                IItem lItem;
                // A null answer is stored as well, so an id the tree does not know is not asked
                // again until the next change.
                if (!iMetadata.TryGetValue(aId, out lItem))
                {
                    lItem = iBrowseable.Metadata(aId);
                    iMetadata[aId] = lItem;
                }
                return lItem;
            }
        }

        public IEnumerable<IItem> Children(string aId)
        {
            lock (iLock)
            {
                IEnumerable<IItem> lChildren;
                if (!iChildren.TryGetValue(aId, out lChildren))
                {
                    lChildren = iBrowseable.Children(aId);
                    iChildren[aId] = lChildren;
                }
                return lChildren;
            }
        }

        public event EventHandler<EventArgs> ContentsChanged;
    }
}
