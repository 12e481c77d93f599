// Stand-in for the CyreTro.Xapp web framework of the settings page.
using System;
using System.Collections.Generic;
using CyreTro.Net.Device;

namespace CyreTro.Xapp
{
    public abstract class JsonValue
    {
    }

    public class JsonValueString : JsonValue
    {
        public JsonValueString(string aValue) { throw new NotImplementedException(); }
    }

    public class JsonValueUint : JsonValue
    {
        public JsonValueUint(uint aValue) { throw new NotImplementedException(); }
    }

    public class JsonValueBool : JsonValue
    {
        public JsonValueBool(bool aValue) { throw new NotImplementedException(); }
    }

    public class JsonObject : JsonValue
    {
        public void Add(string aName, JsonValue aValue) { throw new NotImplementedException(); }
    }

    public class JsonArray<T> : JsonValue where T : JsonValue
    {
        public void Add(T aValue) { throw new NotImplementedException(); }
    }

    public class Session
    {
        public void Send(string aName, JsonValue aValue) { throw new NotImplementedException(); }
        public void Send(string aName, bool aValue) { throw new NotImplementedException(); }
        public void Send(string aName, string aValue) { throw new NotImplementedException(); }
    }

    public abstract class Page
    {
        protected Page(string aId, string aViewId) { throw new NotImplementedException(); }
        public string UriPath { get { throw new NotImplementedException(); } }
        public void Send(string aName, JsonValue aValue) { throw new NotImplementedException(); }
        public void Send(string aName, bool aValue) { throw new NotImplementedException(); }
        public void Send(string aName, string aValue) { throw new NotImplementedException(); }
        protected virtual void OnReceive(Session aSession, string aName, string aValue) { }
        protected virtual void OnActivated(Session aSession) { }
        protected virtual void OnDeactivated(Session aSession) { }
    }

    public abstract class Framework : IDisposable
    {
        public void AddCss(string aPath) { throw new NotImplementedException(); }
        public void AddPage(Page aPage) { throw new NotImplementedException(); }
        public void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class Framework<T> : Framework where T : Session, new()
    {
        public Framework(string aRootPath) { throw new NotImplementedException(); }
    }

    public class WebServer : IDisposable
    {
        public WebServer(Framework aFramework) { throw new NotImplementedException(); }
        public string ResourceUri { get { throw new NotImplementedException(); } }
        public void Dispose() { }
    }
}
