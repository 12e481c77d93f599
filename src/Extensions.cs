/*
 * Helper extensions: exact-name lookups in a git tree, a hex MD5 digest of a string that serves as
 * a cache file name, a test for a fixed set of text tag names, and a short version label.
 */
using System;
using CyreTro.Git;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Text;

namespace CyreTro.MediaServer
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the first entry whose name matches exactly. If that entry is not a blob, the
        /// cast gives null. A missing name is logged and also gives null.
        /// </summary>
        public static IBlob GetBlob(this ITree aTree, string aName)
        {
            foreach (ITreeEntry entry in aTree.Items)
            {
                if (entry.Name == aName)
                {
                    return entry.Item as IBlob;
                }
            }
            Log.Write("git", aName + " not found");
            return null;
        }


        public static ITree GetFolder(this ITree aTree, string aName)
        {
            foreach (ITreeEntry entry in aTree.Items)
            {
                if (entry.Name == aName)
                {
                    return entry.Item as ITree;
                }
            }
            Log.Write("git", "folder " + aName + " not found");
            return null;
        }

        /// <summary>
        /// Turns the UTF-8 bytes into a 16-byte MD5 digest and writes each byte as two lowercase
        /// hex digits, so any string maps to a 32-character name and equal strings always map to
        /// the same name.
        /// </summary>
        public static string Hash(this string aHashable)
        {
            MD5CryptoServiceProvider lMD5 = new MD5CryptoServiceProvider();
            byte[] lBytes = Encoding.UTF8.GetBytes(aHashable);
            lBytes = lMD5.ComputeHash(lBytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in lBytes)
            {
                sb.Append(b.ToString("x2").ToLower());
            }
            return sb.ToString();
        }


        public static bool IsTextTag(this string aValue)
        {
            switch (aValue)
            {
                case "a.title":
                case "a.book":
                case "a.artist":
                case "a.album":
                case "a.description":
                    return true;
            }
            return false;
        }

        public static string VersionString(this Version aVersion)
        {
            return "v" + aVersion.Major + "." + aVersion.Minor + "." + aVersion.Build;
        }
    }
}
