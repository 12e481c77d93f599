/*
 * Builds the presentation and icon, then the Server. If the Server constructor throws
 * ApplicationException, the presentation is disposed and the exit code is 1. On success the main
 * thread waits on one event, set by either Ctrl+C or a stdin reader, then disposes the server
 * before the presentation and returns 0.
 */
using System;
using System.Threading;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// The start: publishes the media server for the plugin repository named by the first
    /// argument, until Ctrl+C or the end of standard input.
    /// </summary>
    class Program
    {
        static int Main(string[] aArgs)
        {
            if (aArgs.Length < 1)
            {
                Console.Error.WriteLine("usage: MediaServer.exe <plugin repository uri>");
                return 1;
            }

            ManualResetEvent lStop = new ManualResetEvent(false);

            Console.CancelKeyPress += (aSender, aEventArgs) =>
            {
                // Cancelling keeps the runtime from ending the process, so Main wakes and disposes
                // in order.
                aEventArgs.Cancel = true;
                lStop.Set();
            };

            PageMain lPage = new PageMain();
            Presentation lPresentation = new Presentation(lPage);
            IconInfo lIcon = new IconInfo("icon.png", "image/png", 32, 32, 24);
            Server lServer;

            try
            {
                lServer = new Server(aArgs[0], "CyreTro", "http://www.cyretro.com", "MediaServer", "http://www.cyretro.com/mediaserver", lPresentation, lIcon);
            }
            catch (ApplicationException e)
            {
                Console.Error.WriteLine(e.Message);
                lPresentation.Dispose();
                return 1;
            }

            Console.WriteLine("Settings page: " + lServer.PresentationUri);

            Thread lInput = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                lStop.Set();
            });
            // As a background thread, a ReadLine still blocked here does not keep the process
            // alive after Main returns.
            lInput.IsBackground = true;
            lInput.Start();

            lStop.WaitOne();

            lServer.Dispose();
            lPresentation.Dispose();
            return 0;
        }
    }
}
