// Stand-in for the CyreTro.Xen platform library: the program's folder, name, product, version and
// per-user data folder, read from the entry assembly.
using System;
using System.IO;
using System.Reflection;

namespace CyreTro.Xen
{
    public static class Environment
    {
        internal static Assembly EntryAssembly
        {
            get
            {
                return Assembly.GetEntryAssembly() ?? typeof(Environment).Assembly;
            }
        }

        public static string AppPath
        {
            get
            {
                return Path.GetDirectoryName(EntryAssembly.Location);
            }
        }

        public static string AppName
        {
            get
            {
                return EntryAssembly.GetName().Name;
            }
        }

        public static string UserDataPath
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), AppName);
            }
        }
    }

    public static class AssemblyInfo
    {
        public static string Product
        {
            get
            {
                Assembly lAssembly = Environment.EntryAssembly;
                AssemblyProductAttribute lProduct = (AssemblyProductAttribute)Attribute.GetCustomAttribute(lAssembly, typeof(AssemblyProductAttribute));
                return lProduct == null ? Environment.AppName : lProduct.Product;
            }
        }

        public static Version Version
        {
            get
            {
                return Environment.EntryAssembly.GetName().Version;
            }
        }
    }
}
