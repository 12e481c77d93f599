using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyreTro.MediaServer
{
    /// <summary>
    /// Serves GET and HEAD requests for paths under "/{HttpServerName}/" through the handler, on a
    /// free port of the given address; one request per connection. Any other path is not found.
    /// </summary>
    class HttpServer : IDisposable
    {
        IHttpHandler iHandler;
        TcpListener iListener;
        Thread iThread;
        string iUri;
        bool iExit;

        /// <summary>
        /// aAddress has the first octet in the low byte, as new IPAddress(long) reads it.
        /// </summary>
        public HttpServer(uint aAddress, IHttpHandler aHandler)
        {
            iHandler = aHandler;
            iListener = new TcpListener(new IPAddress(aAddress), 0);
            iListener.Start();
            iUri = string.Format("http://{0}:{1}/{2}/", new IPAddress(aAddress), ((IPEndPoint)iListener.LocalEndpoint).Port, iHandler.HttpServerName);
            iThread = new Thread(Run);
            iThread.IsBackground = true;
            iThread.Start();
        }

        /// <summary>
        /// The handler's root: a request for Uri + tail reaches it with HttpUri = tail.
        /// </summary>
        public string Uri
        {
            get
            {
                return iUri;
            }
        }

        public bool Exit
        {
            get
            {
                return iExit;
            }
        }

        void Run()
        {
            while (true)
            {
                TcpClient lClient;
                try
                {
                    lClient = iListener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Thread lThread = new Thread(() => Serve(lClient));
                lThread.IsBackground = true;
                lThread.Start();
            }
        }

        void Serve(TcpClient aClient)
        {
            using (aClient)
            {
                try
                {
                    NetworkStream lStream = aClient.GetStream();
                    StreamReader lReader = new StreamReader(lStream, Encoding.ASCII);
                    string lRequestLine = lReader.ReadLine();
                    if (lRequestLine == null)
                    {
                        return;
                    }
                    string[] lLine = lRequestLine.Split(' ');
                    string lRange = null;
                    string lHeader;
                    while (!string.IsNullOrEmpty(lHeader = lReader.ReadLine()))
                    {
                        if (lHeader.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        {
                            lRange = lHeader.Substring(6).Trim();
                        }
                    }
                    string lPrefix = "/" + iHandler.HttpServerName + "/";
                    string lPath = lLine.Length < 2 ? string.Empty : lLine[1].Split('?')[0];
                    if ((lLine[0] == "GET" || lLine[0] == "HEAD") && lPath.StartsWith(lPrefix))
                    {
                        iHandler.ProcessHttpRequest(new HttpRequest(this, lStream, lLine[0] == "HEAD", System.Uri.UnescapeDataString(lPath.Substring(lPrefix.Length)), lRange));
                    }
                    else
                    {
                        new HttpRequest(this, lStream, false, null, null).SendResponseNotFound();
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
                catch (Exception e)
                {
                    Log.Write("http", "Unable to serve a request: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// The bytes [aFirst, aLast] of a resource of aTotal bytes that the request asks for: all
        /// of it, "bytes=S-E", "bytes=S-" or the last N for "bytes=-N". aFirst &gt; aLast when none
        /// of it can be given.
        /// </summary>
        public static void Range(IHttpRequest aRequest, long aTotal, out long aFirst, out long aLast)
        {
            aFirst = 0;
            aLast = aTotal - 1;
            if (aRequest.Partial)
            {
                if (aRequest.StartSpecified)
                {
                    aFirst = aRequest.Start;
                    if (aRequest.EndSpecified)
                    {
                        aLast = Math.Min(aRequest.End, aTotal - 1);
                    }
                }
                else if (aRequest.EndSpecified)
                {
                    aFirst = Math.Max(aTotal - aRequest.End, 0);
                }
            }
        }

        public void Dispose()
        {
            iExit = true;
            iListener.Stop();
            iThread.Join();
        }
    }

    /// <summary>
    /// A request as read from the connection. Partial is set by a Range header; Exit is true while
    /// the server stops, and for a HEAD request, which is answered with the headers only.
    /// </summary>
    class HttpRequest : IHttpRequest
    {
        HttpServer iServer;
        Stream iStream;
        bool iHead;
        string iUri;
        bool iPartial;
        bool iStartSpecified;
        bool iEndSpecified;
        long iStart;
        long iEnd;

        public HttpRequest(HttpServer aServer, Stream aStream, bool aHead, string aUri, string aRange)
        {
            iServer = aServer;
            iStream = aStream;
            iHead = aHead;
            iUri = aUri;
            if (aRange != null && aRange.StartsWith("bytes="))
            {
                string[] lParts = aRange.Substring(6).Split(',')[0].Split('-');
                iStartSpecified = long.TryParse(lParts[0].Trim(), out iStart);
                iEndSpecified = lParts.Length > 1 && long.TryParse(lParts[1].Trim(), out iEnd);
                iPartial = iStartSpecified || iEndSpecified;
            }
        }

        public string HttpUri
        {
            get
            {
                return iUri;
            }
        }

        public bool Partial
        {
            get
            {
                return iPartial;
            }
        }

        public bool StartSpecified
        {
            get
            {
                return iStartSpecified;
            }
        }

        public bool EndSpecified
        {
            get
            {
                return iEndSpecified;
            }
        }

        public long Start
        {
            get
            {
                return iStart;
            }
        }

        public long End
        {
            get
            {
                return iEnd;
            }
        }

        public bool Exit
        {
            get
            {
                return iServer.Exit || iHead;
            }
        }

        public void SendResponseNotFound()
        {
            WriteHeader("404 Not Found", "Content-Length: 0\r\n");
        }

        /// <summary>
        /// 200 with the whole length, or 206 with Content-Range for a Range request, or 416 when
        /// the range lies past the end.
        /// </summary>
        public void SendResponseFound(long aTotalBytes)
        {
            long lFirst;
            long lLast;
            HttpServer.Range(this, aTotalBytes, out lFirst, out lLast);
            if (lFirst > lLast)
            {
                WriteHeader("416 Range Not Satisfiable", string.Format("Content-Range: bytes */{0}\r\nContent-Length: 0\r\n", aTotalBytes));
            }
            else if (iPartial)
            {
                WriteHeader("206 Partial Content", string.Format("Content-Range: bytes {0}-{1}/{2}\r\nContent-Length: {3}\r\n", lFirst, lLast, aTotalBytes, lLast - lFirst + 1));
            }
            else
            {
                WriteHeader("200 OK", string.Format("Content-Length: {0}\r\n", aTotalBytes));
            }
        }

        public void Write(byte[] aBuffer)
        {
            if (!iHead)
            {
                iStream.Write(aBuffer, 0, aBuffer.Length);
            }
        }

        void WriteHeader(string aStatus, string aHeaders)
        {
            byte[] lHeader = Encoding.ASCII.GetBytes("HTTP/1.1 " + aStatus + "\r\n" + aHeaders + "Accept-Ranges: bytes\r\nConnection: close\r\n\r\n");
            iStream.Write(lHeader, 0, lHeader.Length);
        }
    }
}
