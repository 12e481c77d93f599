/*
 * Declares the contracts shared across the media server: content sources that return items by id
 * (IBrowseable) or by path (IBrowseableGit), the item shapes IItem, IContainer and IMedia, plugins
 * and their persistence, caching, HTTP request handling, network adapter selection, and a node
 * tree walked by an INodeProcessor. UpnpBrowseable reads IBrowseable and the item types to build
 * DIDL-Lite, and WebApp copies an IPlugin's state into a read-only snapshot.
 */
using System;
using System.Collections.Generic;
using CyreTro.Net.Core;

namespace CyreTro.MediaServer
{
    public interface IAdapterList
    {
        uint Current { get; }
        NetworkAdapter Adapter { get; }
        IEnumerable<uint> Subnets { get; }
        IEnumerable<string> Adapters { get; }
    }

    /// <summary>
    /// UpnpBrowseable treats a null from Metadata as a missing object and a null from Children as
    /// an empty list, and it raises its own update counter on each ContentsChanged.
    /// </summary>
    public interface IBrowseable
    {
        IItem Metadata(string aId);
        IEnumerable<IItem> Children(string aId);
        event EventHandler<EventArgs> ContentsChanged;
    }

    public interface IBrowseableGit
    {
        IContainer Metadata(string aPath);
        IItem Metadata(string aPath, string aId);
        IEnumerable<IItem> Children(string aPath);
    }

    public interface ICache
    {
        DateTime CreationTime { get; }
        string Read(string aKey);
        void Write(string aKey, string aValue);
        string GetImageUri(string aUri);
        string WriteImage(string aUri);
    }

    /// <summary>
    /// When Artist is not null, UpnpBrowseable publishes the container as a music album. A leading
    /// slash in Artwork marks a path on this server.
    /// </summary>
    public interface IContainer : IItem
    {
        string Name { get; }
        string Artist { get; }
        string Description { get; }
        string Artwork { get; }
    }

    public interface IDeviceManager
    {
        bool WebPluginsEnabled { set; }
        bool ItunesEnabled { set; }
        bool PlaylistManagerDeviceEnabled { set; }
    }

    public interface IHttpHandler
    {
        string HttpServerName { get; }
        void ProcessHttpRequest(IHttpRequest aRequest);
    }

    public interface IHttpRequest
    {
        string HttpUri { get; }
        bool Partial { get; }
        bool StartSpecified { get; }
        bool EndSpecified { get; }
        long Start { get; }
        long End { get; }
        bool Exit { get; }
        void SendResponseNotFound();
        void SendResponseFound(long aTotalBytes);
        void Write(byte[] aBuffer);
    }

    public interface IItem
    {
        string Id { get; }
        string ParentId { get; }
    }

    public interface IItunesManager
    {
        void Refresh();
        bool Enabled { get; set; }
        bool Refreshing { get; }
        string LastScan { get; }
        string DefaultLocation { get; }
        string Location { get; set; }
        event EventHandler<EventArgs> StatusChanged;
    }

    /// <summary>
    /// UpnpBrowseable reads metadata keys that all start with "a.", such as a.title, a.uri and
    /// a.codec, and writes their values as text.
    /// </summary>
    public interface IMedia : IItem
    {
        IDictionary<string, string> Metadata { get; }
    }

    public interface INetworkManager
    {
        IAdapterList AdapterList { get; }
        void SetSubnet(uint aSubnet);
        event EventHandler<EventArgs> AdapterListChanged;
    }

    public interface INode
    {
        string Id { get; }
        uint ChildCount { get; }
        INode Child(uint aIndex);
        void Process(INodeProcessor aProcessor);
    }

    public interface INodeBuilder
    {
        void Add(NodeContainer aParent, ItemDesc aDesc);
    }

    /// <summary>
    /// There is one Process overload per node class, so a node's INode.Process can call back the
    /// overload that matches its own type.
    /// </summary>
    public interface INodeProcessor
    {
        void Process(NodeItem aNode);
        void Process(NodeContainer aNode);
        void Process(NodeRoot aNode);
        void Process(NodeAlbum aNode);
        void Process(NodeArtist aNode);
        void Process(NodeGenre aNode);
        void Process(NodePlaylist aNode);
    }

    public interface IPersistor
    {
        IPluginCache Create(string aKey);
        void Delete(string aKey);
    }

    public interface IPlugin
    {
        string Name { get; }
        uint Period { get; }
        string Description { get; }
        string Link { get; }
        string Artwork { get; }
        string Hash { get; }
        string Id { get; }
        string ParentId { get; }
        string ContainerId { get; }
        IEnumerable<IPlugin> Plugins { get; }
        IBrowseableGit Browseable { get; }
        void InitialiseFrom(IPlugin aPlugin);
        void Refresh();
        /// <summary>
        /// WebApp treats a null NextRefresh as dormant, and a time at or before its snapshot time
        /// as due.
        /// </summary>
        DateTime? NextRefresh { get; set; }
        bool Enabled { get; set; }
        bool Active { get; }
    }
}
