// Stand-in for the UPnP stack's device host (CyreTro.Net.Device).
using System;
using System.Collections.Generic;

namespace CyreTro.Net.Device
{
    public interface IResourceWriter
    {
        void WriteResourceBegin(int aTotalBytes, string aMimeType);
        void WriteResource(byte[] aData, int aBytes);
        void WriteResourceEnd();
    }

    public interface IResourceManager
    {
        void WriteResource(string aUriTail, uint aIpAddress, List<string> aLanguageList, IResourceWriter aWriter);
    }

    public interface IDvInvocation
    {
        string ResourceUriPrefix();
    }

    public class ActionError : Exception
    {
    }

    public class DvDevice : IDisposable
    {
        public void SetEnabled() { throw new NotImplementedException(); }
        public void SetDisabled(Action aCompleted) { throw new NotImplementedException(); }
        public void SetAttribute(string aKey, string aValue) { throw new NotImplementedException(); }
        public virtual void Dispose() { }
    }

    public class DvDeviceStandard : DvDevice
    {
        public DvDeviceStandard(string aUdn, IResourceManager aResourceManager) { throw new NotImplementedException(); }
    }
}
