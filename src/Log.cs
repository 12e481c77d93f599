/*
 * Writes timestamped lines to one file per day in a Log folder under the given root, each file
 * named with a manufacturer-and-model prefix followed by the long date. Initialise creates a
 * single static instance and must run before any Write, because Write calls into that instance
 * directly. Each Output checks the date and, when the day has changed, switches to a new file and
 * prunes old or foreign files from the folder.
 */
using System;
using System.Text;
using System.IO;

namespace CyreTro.MediaServer
{
    class Log
    {
        /// <summary>
        /// iRoot is also the lock object, so Output calls from all threads are serialized.
        /// </summary>
        private string iRoot;
        private string iPrefix;
        private string iDate;
        private FileStream iFile;

        static private Log iLog;

        static public void Initialise(string aRoot, string aManufacturer, string aModel)
        {
            iLog = new Log(aRoot, aManufacturer, aModel);
        }

        static public void Write(string aType, string aMessage)
        {
            iLog.Output(aType, aMessage);
        }

        static public void Write(string aType, string aFormat, object aArg0)
        {
            string msg = string.Format(aFormat, aArg0);
            iLog.Output(aType, msg);
        }

        static public void Write(string aType, string aFormat, object aArg0, object aArg1)
        {
            string msg = string.Format(aFormat, aArg0, aArg1);
            iLog.Output(aType, msg);
        }

        static public void Write(string aType, string aFormat, object aArg0, object aArg1, object aArg2)
        {
            string msg = string.Format(aFormat, aArg0, aArg1, aArg2);
            iLog.Output(aType, msg);
        }

        private Log(string aRoot, string aManufacturer, string aModel)
        {
            iRoot = Path.Combine(aRoot, "Log");
            iPrefix = String.Format("{0} {1} ", aManufacturer, aModel);
            if(!Directory.Exists(iRoot))            
                Directory.CreateDirectory(iRoot);
            CreateLogfile(DateTime.Now.ToLongDateString());
        }

        private void CreateLogfile(string aDate)
        {
            iDate = aDate;
            if(iFile != null)
                iFile.Close();
            Prune();
            string filename = String.Format("{0}{1}", iPrefix, iDate);
            string fullname = Path.Combine(iRoot, filename);
            try
            {
                iFile = File.OpenWrite(fullname);
                // Seeks to the end so that a restart on the same day appends after the existing
                // lines, separated by a banner of blank lines.
                iFile.Position = iFile.Length;
                string banner = "\n\n\n\n";
                byte[] bytes = Encoding.UTF8.GetBytes(banner);
                iFile.Write(bytes, 0, bytes.Length);
            }
            catch(FileNotFoundException)
            {
                iFile = File.Create(fullname);
            }
        }

        private void Prune()
        {
            DirectoryInfo directory = new DirectoryInfo(iRoot);
            FileInfo[] files = directory.GetFiles();
            foreach(FileInfo file in files)
            {
                string name = file.Name;
                if(!name.StartsWith(iPrefix))
                {
                    // not one of our log files.  Delete it
                    File.Delete(file.FullName);
                    continue;
                }
                DateTime fileDate;
                // The name minus the prefix should be a long date string; appending midnight lets
                // TryParse return the start of that day.
                if(!DateTime.TryParse(name.Substring(iPrefix.Length) + " 00:00:00", out fileDate))
                {
                    // not a file we recognise as created by us.  Delete it
                    File.Delete(file.FullName);
                    continue;
                }
                // Age is measured from that day's midnight, so a file dated three days back is
                // deleted any time after midnight today, while the files for yesterday and the day
                // before are kept.
                if(DateTime.Now - fileDate > new TimeSpan(3, 0, 0, 0))
                {
                    // file is more than three days old.  Delete it
                    File.Delete(file.FullName);
                    continue;
                }
            }
        }

        private void Output(string aType, string aMessage)
        {
            // Any failure inside is dropped, so Output never throws to the caller.
            try
            {
                lock(iRoot)
                {
                    DateTime now = DateTime.Now;
                    string date = now.ToLongDateString();
                    if(iDate != date)
                        CreateLogfile(date);
                    // Each line holds the time, then milliseconds as three digits, then the type
                    // padded to 16 columns, then the message; 12 ms is written as ".012".
                    string log = string.Format("{0}.{1:D3}   {2,-16} {3}\n", now.ToLongTimeString(), now.Millisecond, aType, aMessage);
                    byte[] bytes = Encoding.UTF8.GetBytes(log);
                    iFile.Write(bytes, 0, bytes.Length);
                }
            }
            catch
            {
            }
        }
    }
}
