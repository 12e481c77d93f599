/*
 * Declares browsable content: metadata for one id, children fetched from a start index and count,
 * an update id, and a change event.
 */
using System;

namespace CyreTro.MediaServer
{
    public interface IUpnpBrowseable
    {
        uint UpdateId { get; }
        string Metadata(string aId, out uint aUpdateId, string aRoot);
        /// <summary>
        /// Besides the returned string, the caller gets the total, the returned count and the
        /// update id through out parameters.
        /// </summary>
        string Children(string aId, uint aIndex, uint aCount, out uint aTotal, out uint aReturned, out uint aUpdateId, string aRoot);
        event EventHandler<EventArgs> ContentsChanged;
    }
}
