// Stand-in for the UPnP stack's device host (CyreTro.Net.Device).
// Devices with their attributes, services (providers) and resource manager, published while enabled
// on the process's device host (DeviceHost.cs), a plain HTTP server without SSDP.
using System;
using System.Collections.Generic;
using System.Xml;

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

    /// <summary>
    /// Thrown by an action; the caller gets UPnP error 501 (Action Failed).
    /// </summary>
    public class ActionError : Exception
    {
    }

    public class DvDevice : IDisposable
    {
        string iUdn;
        IResourceManager iResourceManager;
        Dictionary<string, string> iAttributes;
        List<DvProvider> iProviders;
        object iLock;

        internal DvDevice(string aUdn, IResourceManager aResourceManager)
        {
            iUdn = aUdn;
            iResourceManager = aResourceManager;
            iAttributes = new Dictionary<string, string>();
            iProviders = new List<DvProvider>();
            iLock = new object();
        }

        internal string Udn
        {
            get
            {
                return iUdn;
            }
        }

        internal IResourceManager ResourceManager
        {
            get
            {
                return iResourceManager;
            }
        }

        public void SetEnabled()
        {
            DvDeviceHost.Add(this);
        }

        /// <summary>
        /// Withdraws the device from the device host, then calls aCompleted.
        /// </summary>
        public void SetDisabled(Action aCompleted)
        {
            DvDeviceHost.Remove(this);
            aCompleted();
        }

        public void SetAttribute(string aKey, string aValue)
        {
            lock (iLock)
            {
                iAttributes[aKey] = aValue;
            }
        }

        public virtual void Dispose()
        {
            DvDeviceHost.Remove(this);
        }

        internal void AddProvider(DvProvider aProvider)
        {
            lock (iLock)
            {
                iProviders.Add(aProvider);
            }
        }

        internal void RemoveProvider(DvProvider aProvider)
        {
            lock (iLock)
            {
                iProviders.Remove(aProvider);
            }
        }

        /// <summary>
        /// The provider of the service type named aType (e.g. "ContentDirectory"), else null.
        /// </summary>
        internal DvProvider Provider(string aType)
        {
            lock (iLock)
            {
                return iProviders.Find(aProvider => aProvider.Type == aType);
            }
        }

        /// <summary>
        /// A domain as written in a type urn: "upnp.org" is "schemas-upnp-org", other domains have
        /// their dots replaced by dashes.
        /// </summary>
        internal static string UrnDomain(string aDomain)
        {
            return aDomain == "upnp.org" ? "schemas-upnp-org" : aDomain.Replace('.', '-');
        }

        string Attribute(string aKey)
        {
            string lValue;
            iAttributes.TryGetValue(aKey, out lValue);
            return lValue ?? String.Empty;
        }

        /// <summary>
        /// The device description; URLs are paths on the device host, under /{udn}/.
        /// </summary>
        internal void WriteDescription(XmlWriter aWriter)
        {
            const string kNs = "urn:schemas-upnp-org:device-1-0";

            lock (iLock)
            {
                aWriter.WriteStartElement("root", kNs);
                aWriter.WriteStartElement("specVersion", kNs);
                aWriter.WriteElementString("major", kNs, "1");
                aWriter.WriteElementString("minor", kNs, "0");
                aWriter.WriteEndElement();
                aWriter.WriteStartElement("device", kNs);
                aWriter.WriteElementString("deviceType", kNs, "urn:" + UrnDomain(Attribute("Upnp.Domain")) + ":device:" + Attribute("Upnp.Type") + ":" + Attribute("Upnp.Version"));
                aWriter.WriteElementString("friendlyName", kNs, Attribute("Upnp.FriendlyName"));
                aWriter.WriteElementString("manufacturer", kNs, Attribute("Upnp.Manufacturer"));
                aWriter.WriteElementString("manufacturerURL", kNs, Attribute("Upnp.ManufacturerUrl"));
                aWriter.WriteElementString("modelName", kNs, Attribute("Upnp.ModelName"));
                aWriter.WriteElementString("modelURL", kNs, Attribute("Upnp.ModelUrl"));
                aWriter.WriteElementString("UDN", kNs, "uuid:" + iUdn);

                if (iAttributes.ContainsKey("Upnp.IconList"))
                {
                    aWriter.WriteStartElement("iconList", kNs);
                    aWriter.WriteRaw(iAttributes["Upnp.IconList"]);
                    aWriter.WriteEndElement();
                }

                aWriter.WriteStartElement("serviceList", kNs);

                foreach (DvProvider lProvider in iProviders)
                {
                    string lPath = "/" + iUdn + "/" + lProvider.Type + "/";

                    aWriter.WriteStartElement("service", kNs);
                    aWriter.WriteElementString("serviceType", kNs, lProvider.ServiceType);
                    aWriter.WriteElementString("serviceId", kNs, lProvider.ServiceId);
                    aWriter.WriteElementString("SCPDURL", kNs, lPath + "scpd.xml");
                    aWriter.WriteElementString("controlURL", kNs, lPath + "control");
                    // no eventing: present and empty
                    aWriter.WriteElementString("eventSubURL", kNs, String.Empty);
                    aWriter.WriteEndElement();
                }

                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
            }
        }
    }

    public class DvDeviceStandard : DvDevice
    {
        public DvDeviceStandard(string aUdn, IResourceManager aResourceManager)
            : base(aUdn, aResourceManager)
        {
        }
    }

    /// <summary>
    /// A service of a device: its enabled actions, each answered by a handler that takes the
    /// input arguments by name and gives the output values in the order of their names.
    /// </summary>
    public class DvProvider : IDisposable
    {
        internal delegate string[] ActionHandler(IDvInvocation aInvocation, Dictionary<string, string> aArgs);

        internal class DvAction
        {
            public DvAction(string[] aIn, string[] aOut, ActionHandler aHandler)
            {
                In = aIn;
                Out = aOut;
                Handler = aHandler;
            }

            public string[] In { get; }
            public string[] Out { get; }
            public ActionHandler Handler { get; }
        }

        DvDevice iDevice;
        string iDomain;
        string iType;
        uint iVersion;
        Dictionary<string, DvAction> iActions;
        object iLock;

        protected DvProvider(DvDevice aDevice, string aDomain, string aType, uint aVersion)
        {
            iDevice = aDevice;
            iDomain = aDomain;
            iType = aType;
            iVersion = aVersion;
            iActions = new Dictionary<string, DvAction>();
            iLock = new object();
            iDevice.AddProvider(this);
        }

        internal string Type
        {
            get
            {
                return iType;
            }
        }

        internal string ServiceType
        {
            get
            {
                return "urn:" + DvDevice.UrnDomain(iDomain) + ":service:" + iType + ":" + iVersion;
            }
        }

        internal string ServiceId
        {
            get
            {
                return "urn:" + iDomain.Replace('.', '-') + ":serviceId:" + iType;
            }
        }

        internal void AddAction(string aName, string[] aIn, string[] aOut, ActionHandler aHandler)
        {
            lock (iLock)
            {
                iActions[aName] = new DvAction(aIn, aOut, aHandler);
            }
        }

        /// <summary>
        /// The enabled action of that name, else null.
        /// </summary>
        internal DvAction Action(string aName)
        {
            lock (iLock)
            {
                DvAction lAction;
                iActions.TryGetValue(aName, out lAction);
                return lAction;
            }
        }

        internal void WriteScpd(XmlWriter aWriter)
        {
            const string kNs = "urn:schemas-upnp-org:service-1-0";

            lock (iLock)
            {
                aWriter.WriteStartElement("scpd", kNs);
                aWriter.WriteStartElement("specVersion", kNs);
                aWriter.WriteElementString("major", kNs, "1");
                aWriter.WriteElementString("minor", kNs, "0");
                aWriter.WriteEndElement();
                aWriter.WriteStartElement("actionList", kNs);

                foreach (KeyValuePair<string, DvAction> lAction in iActions)
                {
                    aWriter.WriteStartElement("action", kNs);
                    aWriter.WriteElementString("name", kNs, lAction.Key);
                    aWriter.WriteStartElement("argumentList", kNs);
                    WriteArguments(aWriter, lAction.Value.In, "in");
                    WriteArguments(aWriter, lAction.Value.Out, "out");
                    aWriter.WriteEndElement();
                    aWriter.WriteEndElement();
                }

                aWriter.WriteEndElement();
                aWriter.WriteEndElement();
            }
        }

        static void WriteArguments(XmlWriter aWriter, string[] aNames, string aDirection)
        {
            const string kNs = "urn:schemas-upnp-org:service-1-0";

            foreach (string lName in aNames)
            {
                aWriter.WriteStartElement("argument", kNs);
                aWriter.WriteElementString("name", kNs, lName);
                aWriter.WriteElementString("direction", kNs, aDirection);
                aWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Stores a property's value; true when it changed. Properties are not evented.
        /// </summary>
        internal bool SetProperty<T>(ref T aField, T aValue)
        {
            lock (iLock)
            {
                bool lChanged = !Equals(aField, aValue);
                aField = aValue;
                return lChanged;
            }
        }

        internal T Property<T>(ref T aField)
        {
            lock (iLock)
            {
                return aField;
            }
        }

        internal static uint ArgUint(Dictionary<string, string> aArgs, string aName)
        {
            return uint.Parse(aArgs[aName]);
        }

        internal static int ArgInt(Dictionary<string, string> aArgs, string aName)
        {
            return int.Parse(aArgs[aName]);
        }

        public virtual void Dispose()
        {
            iDevice.RemoveProvider(this);
        }
    }
}
