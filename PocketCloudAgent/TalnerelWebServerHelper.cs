/*
 * Serves files from one directory to HTTP clients on the loopback address. The constructor
 * normalizes the root, starts the listener and starts a background accept thread. Each accepted
 * client gets its own thread. That thread reads requests through a TalnerelWebServerConnection and
 * passes them to HandleRequest until the client closes, asks to close, or the server stops.
 * HandleRequest lets the seek callback build a segment when the path has that shape, then maps the
 * path under the root and streams the file. The clients list is shared by the accept thread, the
 * connection threads and stop_webserver, and is always used under its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// The service's local web server: plain HTTP/1.1 on 127.0.0.1:port, GET and HEAD of the files
    /// under rootPath (icons, video playlists and segments), keep-alive. A request of a video
    /// segment, /&lt;streamId&gt;/file&lt;N&gt;.&lt;ext&gt;, first calls the seek callback with the uri,
    /// which makes the segment; then the file is served like any other. Missing file: 404.
    /// </summary>
    public class TalnerelWebServerHelper
    {
        /// <summary>
        /// Event code passed as the first argument to requestHandler; HandleRequest ignores it.
        /// </summary>
        public const int MG_NEW_REQUEST = 0;
        /// <summary>
        /// A header that grows past this many bytes without its blank line ends the connection with
        /// no reply.
        /// </summary>
        public const int MAX_HEADER_SIZE = 8192;
        /// <summary>
        /// Receive timeout in milliseconds; a client idle this long makes the blocked read throw,
        /// which ends its connection thread.
        /// </summary>
        public const int IDLE_TIMEOUT = 60000;

        /// <summary>
        /// Matches one path segment followed by file&lt;digits&gt;.&lt;ext&gt;: /abc/file12.ts
        /// matches, while /abc/def/file12.ts and /abc/file.ts do not.
        /// </summary>
        private static Regex segmentUri = new Regex(@"^/[^/]+/file[0-9]+\.[A-Za-z0-9]+$");

        private TalnerelVideoBoostSeekCallback seekCallback;
        private TalnerelWebServerCallback requestHandler;
        private string rootPath;
        private TcpListener listener;
        private Thread listenThread;
        private List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Cleared by stop_webserver. The accept and connection loops check it, and it marks an
        /// AcceptTcpClient failure after Stop as expected.
        /// </summary>
        private bool running = true;

        public TalnerelWebServerHelper(TalnerelVideoBoostSeekCallback seekCallback, int port, string rootPath)
        {
            this.seekCallback = seekCallback;
            this.requestHandler = HandleRequest;
            // Gives a full path ending in exactly one separator, so C:\root and C:\root\ both
            // become C:\root\. The StartsWith check in HandleRequest then cannot accept a sibling
            // such as C:\root2.
            this.rootPath = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Only processes on this machine can connect; Start throws if the port is already in
            // use.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            listenThread = new Thread(ListenThread);
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        public void stop_webserver()
        {
            running = false;
            listener.Stop();
            // Closing each client makes its connection thread's blocked read fail, so that thread
            // leaves its loop. Its later Remove finds nothing on the cleared list.
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        private void ListenThread()
        {
            while (running)
            {
                try
                {
                    // Blocks until a client connects, and throws once the listener has been
                    // stopped.
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    Thread clientThread = new Thread(ConnectionThread);
                    clientThread.IsBackground = true;
                    clientThread.Start(client);
                }
                catch (Exception e)
                {
                    // After stop_webserver the failure of the stopped listener is expected, so it
                    // is not logged.
                    if (running)
                    {
                        Utility.LogMessage("TalnerelWebServerHelper: " + e.Message);
                    }
                }
            }
        }

        private void ConnectionThread(object parameter)
        {
            TcpClient client = (TcpClient)parameter;
            try
            {
                client.ReceiveTimeout = IDLE_TIMEOUT;
                TalnerelWebServerConnection conn = new TalnerelWebServerConnection(client.GetStream());
                TalnerelWebServerRequestInfo ri;
                // ReadRequest returns null on end of stream, on an oversized header, or on a
                // malformed request line after sending 400; each of these ends the loop.
                while (running && (ri = conn.ReadRequest()) != null)
                {
                    requestHandler(MG_NEW_REQUEST, conn, ri);
                    // keepAlive was set by ReadRequest for this request, so a request asking to
                    // close ends the connection after its response.
                    if (!conn.keepAlive)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("TalnerelWebServerHelper connection: " + e.Message);
            }
            // Also runs after an exception, so the client always leaves the shared list and its
            // socket is closed.
            lock (clients)
            {
                clients.Remove(client);
            }
            client.Close();
        }

        private void HandleRequest(int mgevent, TalnerelWebServerConnection conn, TalnerelWebServerRequestInfo ri)
        {
            // Method names are compared case-sensitively, so a lowercase get is refused with 405.
            if (ri.request_method != "GET" && ri.request_method != "HEAD")
            {
                conn.SendError(405, "Method Not Allowed");
                return;
            }

            // A video segment is made on request: the seek callback makes file<N> from N percent
            if (segmentUri.IsMatch(ri.uri) && seekCallback != null)
            {
                // The segment is built before the existence check below. A failing callback is
                // only logged, and the request then gets 404 unless the file appeared anyway.
                try
                {
                    seekCallback(ri.uri);
                }
                catch (Exception e)
                {
                    TalnerelDebug.LogMessage("TalnerelWebServerHelper seek: " + e.Message);
                }
            }

            // Backslashes count as separators, leading slashes are dropped, and GetFullPath
            // resolves any .. parts. For example, /s1/file3.ts becomes <root>s1\file3.ts on
            // Windows.
            string path = Path.GetFullPath(rootPath + ri.uri.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            // A path that resolved outside the root, such as /../x, fails StartsWith and gets the
            // same 404 as a missing file.
            if (!path.StartsWith(rootPath) || !File.Exists(path))
            {
                TalnerelDebug.LogMessage("TalnerelWebServerHelper: not found " + ri.uri);
                conn.SendError(404, "Not Found");
                return;
            }
            // HEAD gets the same headers, including the file's length, but no body.
            conn.SendFile(path, ri.request_method == "HEAD");
        }
    }

    /// <summary>
    /// One client connection of the web server: reads its requests and writes the responses.
    /// </summary>
    public class TalnerelWebServerConnection
    {
        private Stream stream;
        /// <summary>
        /// Set by ReadRequest for each request and echoed in every response's Connection header;
        /// ConnectionThread closes the connection when it is false.
        /// </summary>
        public bool keepAlive;

        public TalnerelWebServerConnection(Stream stream)
        {
            this.stream = stream;
        }

        // Request line and headers up to the empty line; null when the client closed the connection
        public TalnerelWebServerRequestInfo ReadRequest()
        {
            // Reading one byte at a time consumes nothing past the blank line. Each byte becomes
            // one char, so only ASCII header text decodes as written.
            StringBuilder header = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                header.Append((char)b);
                // Stops at the first empty line; nothing after it is read here.
                if (header.Length >= 4 && header.ToString(header.Length - 4, 4) == "\r\n\r\n")
                {
                    break;
                }
                if (header.Length > TalnerelWebServerHelper.MAX_HEADER_SIZE)
                {
                    return null;
                }
            }

            // The final CRLF CRLF leaves two empty strings at the end, which never match the
            // Connection check.
            string[] lines = header.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            // A line such as GET /a b HTTP/1.1 splits into four parts and gets 400. So does a
            // target that does not start with a slash, such as an absolute URL.
            if (requestLine.Length != 3 || !requestLine[1].StartsWith("/"))
            {
                // Cleared before SendError so the 400 response says Connection: close; returning
                // null then ends the connection.
                keepAlive = false;
                SendError(400, "Bad Request");
                return null;
            }

            TalnerelWebServerRequestInfo ri = new TalnerelWebServerRequestInfo();
            ri.request_method = requestLine[0];
            ri.http_version = requestLine[2];
            string uri = requestLine[1];
            // The query is cut off before decoding, so an encoded %3F in the path stays part of
            // the path.
            int query = uri.IndexOf('?');
            if (query >= 0)
            {
                uri = uri.Substring(0, query);
            }
            // For example, /a%20b.png becomes /a b.png. Decoded slashes and dots are then handled
            // by the path checks in HandleRequest.
            ri.uri = Uri.UnescapeDataString(uri);

            // HTTP/1.1 keeps the connection unless told to close, HTTP/1.0 only when asked to
            keepAlive = ri.http_version == "HTTP/1.1";
            // Index 1 skips the request line. With several Connection headers the last one wins,
            // and any value other than keep-alive, such as close, turns keep-alive off.
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                {
                    string value = lines[i].Substring(11).Trim();
                    keepAlive = value.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
                }
            }
            return ri;
        }

        public void SendError(int status, string reason)
        {
            // The body is the status text, for example 404 Not Found plus CRLF, so Content-Length
            // matches its ASCII bytes.
            byte[] body = Encoding.ASCII.GetBytes(status + " " + reason + "\r\n");
            WriteHeader(status, reason, "text/plain", body.Length);
            stream.Write(body, 0, body.Length);
        }

        public void SendFile(string path, bool headOnly)
        {
            // The sharing flags let others write or delete the file while it is being served. The
            // length sent is the file's length when the header is written.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                WriteHeader(200, "OK", GetContentType(path), file.Length);
                if (!headOnly)
                {
                    // Copies in 64 KiB blocks straight to the socket stream.
                    file.CopyTo(stream, 65536);
                }
            }
        }

        private void WriteHeader(int status, string reason, string contentType, long length)
        {
            // Every response carries Content-Length, which lets the client find the end of the
            // body on a kept-alive connection.
            string header = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                            "Content-Type: " + contentType + "\r\n" +
                            "Content-Length: " + length + "\r\n" +
                            "Connection: " + (keepAlive ? "keep-alive" : "close") + "\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(header);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string GetContentType(string path)
        {
            // Lowercasing makes the match case-insensitive, so .M3U8 gets the playlist type;
            // unknown extensions fall through to octet-stream.
            switch (Path.GetExtension(path).ToLower())
            {
                case ".m3u8": return "application/vnd.apple.mpegurl";
                case ".ts": return "video/mp2t";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".ico": return "image/x-icon";
            }
            return "application/octet-stream";
        }
    }

    /// <summary>
    /// What the web server read of one request: method, path (decoded, without the query) and version.
    /// </summary>
    public class TalnerelWebServerRequestInfo
    {
        public string request_method;
        public string uri;
        public string http_version;
    }
}
