using LitJson;
using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

namespace PocketCloudAgent
{
    public class VidbstStreamChannel : Channel
    {
        public const int DEF_INPUT_SIZE = 8192;
        public const int MAX_TCP_PACKET_SIZE = 65536;
        /// <summary>
        /// Values of controlId. Any other value is ignored, and no payload is read for it.
        /// </summary>
        public const int VB_TCP_OPEN = 1;
        public const int VB_TCP_CLOSE = 2;
        public const int VB_TCP_DATA = 3;

        public delegate void VideoBoostChannelDestroyCallback();

        /// <summary>
        /// Maps the socket id, boxed as an int, to its TcpClient. The receive thread writes it and
        /// each web server thread reads it.
        /// </summary>
        private Hashtable socketMap = new Hashtable();
        private Stream vidbstStream;
        private Thread vcThread;
        private String channelName;
        private int channelUsage;
        private int portNum;
        private int connID;

        /// <summary>
        /// Pack = 1 gives a 12-byte header of three ints with no padding, which the peer's frames
        /// must match byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VideoBoostHeader
        {
            public int controlId;
            public int socketId;
            public int dataLength;
        };

        /// <summary>
        /// Serializes aether_send calls from command replies and from every web server thread, so
        /// their frames never interleave.
        /// </summary>
        private object lockobject = new object();

        /// <summary>
        /// Static, so constructing another channel replaces the callback that every earlier
        /// channel's receive thread will call.
        /// </summary>
        public static VideoBoostChannelDestroyCallback channelCloseNotification;
        public VidbstStreamChannel(ref Stream stream, int connid, VideoBoostChannelDestroyCallback callback)
        {
            connID = connid;
            vidbstStream = stream;
            channelCloseNotification = callback;
            // The receive thread starts here, before InitializeServer has set portNum.
            vcThread = new Thread(this.VirtualChannelReceiveThread);
            vcThread.IsBackground = true;
            vcThread.Start();
        }

        int Channel.InitializeServer(String vc_name, int usage, int port)
        {
            channelName = vc_name;
            channelUsage = usage;
            portNum = port;
            return 0;
        }
        int Channel.DestroyServer()
        {
            // Closing the stream ends the receive thread's loop, which then raises the close
            // notification.
            if (vidbstStream != null)
            {
                vidbstStream.Close();
                vidbstStream = null;
            }
            return 0;
        }

        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout)
        {
            try
            {
                if (data == null) data = new byte[0]; // an empty reply is a header alone
                Object cmd = command;
                // The command struct and its payload go into one buffer, so a single aether_send
                // carries both.
                byte[] cmdbytes = Utility.StructureToByteArray(ref cmd);
                byte[] datatosend = new byte[cmdbytes.Length + data.Length];
                System.Buffer.BlockCopy(cmdbytes, 0, datatosend, 0, cmdbytes.Length);
                System.Buffer.BlockCopy(data, 0, datatosend, cmdbytes.Length, data.Length);

                TalnerelDebug.LogMessage("Sending command_id:" + command.nCommandId.ToString() + " with size=" + data.Length.ToString());
                lock (lockobject)
                {
                    // The result of aether_send is not checked; 0 is returned whenever the call
                    // did not throw.
                    AetherInterface.aether_send(0, connID, datatosend, datatosend.Length);
                }
                return 0;
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("SendVirtualChannelCommand:" + e.Message);
            }
            return -1;
        }

        int Channel.ChangeMessageHandler(MessageHandler handler)
        {
            // The handler is ignored; frames are handled only by the receive thread.
            return 0;
        }

        public void InitializeWebServerSocket(int socket_id)
        {
            TcpClient webServerClient;
            try
            {
                // Each remote socket gets its own local connection, to the port given to
                // InitializeServer.
                webServerClient = new TcpClient("127.0.0.1", portNum);
            }
            catch (SocketException e)
            {
                // Only this socket fails; its data is read and dropped, the channel goes on.
                TalnerelDebug.LogMessage("InitializeWebServerSocket(" + socket_id + "): " + e.Message);
                return;
            }
            // Registered before the reader thread starts, because that thread looks the client up
            // by id.
            socketMap[socket_id] = webServerClient;
            Thread clientThread = new Thread(this.WebServerReceiveThread);
            clientThread.IsBackground = true;
            clientThread.Start(socket_id);
        }

        public void DestroyWebServerSocket(int socket_id)
        {
            // Hashtable returns null for an unknown id, so closing a socket that never opened or
            // failed to connect does nothing.
            TcpClient webServerClient = (TcpClient)socketMap[socket_id];
            if (webServerClient != null)
            {
                webServerClient.Close();
                socketMap.Remove(socket_id);
            }
        }

        public void SendDataToWebServer(int socket_id, int data_length)
        {
            // The buffer is capped at 65536 bytes and never negative. For dataLength 100000 it
            // takes at most 65536 bytes, then 34464; for dataLength 0 nothing is read.
            byte[] data = new byte[Math.Max(0, Math.Min(data_length, MAX_TCP_PACKET_SIZE))];
            int bytesread = 0;
            int numread;
            NetworkStream webServerStream = null;
            do
            {
                // Payload bytes are consumed from the channel stream even when the socket is
                // unknown, so the next header is read at the right position.
                numread = vidbstStream.Read(data, 0, Math.Min(data.Length, data_length - bytesread));
                if (numread > 0)
                {
                    // The client is looked up once, on the first chunk that arrives.
                    if (webServerStream == null)
                    {
                        TcpClient webServerClient = (TcpClient)socketMap[socket_id];
                        if (webServerClient != null)
                            webServerStream = webServerClient.GetStream();
                    }
                    if (webServerStream != null)
                        webServerStream.Write(data, 0, numread);
                    bytesread += numread;
                }
            }
            while (numread > 0 && bytesread < data_length);
        }

        public void WebServerReceiveThread(Object parameter)
        {
            try
            {
                int socketid = (int)parameter;
                // The header takes 12 bytes; the payload is read right after it in the same
                // buffer, so one send carries both.
                int headerlength = Marshal.SizeOf(new VideoBoostHeader());
                byte[] data = new byte[MAX_TCP_PACKET_SIZE];

                TcpClient webServerClient = (TcpClient)socketMap[socketid];
                NetworkStream webServerStream = webServerClient.GetStream();

                VideoBoostHeader hdr = new VideoBoostHeader();
                hdr.controlId = VB_TCP_DATA;
                hdr.socketId = socketid;

                int numread = 0;
                do
                {
                    // Reads at most 65536 - 12 bytes, so header and payload fit in one
                    // MAX_TCP_PACKET_SIZE buffer.
                    numread = webServerStream.Read(data, headerlength, MAX_TCP_PACKET_SIZE - headerlength);
                    // When the web server closes, numread is 0, and a last header with dataLength
                    // 0 is still sent before the loop ends.
                    hdr.dataLength = numread;

                    Object hdrobject = hdr;
                    byte[] buffer = Utility.StructureToByteArray(ref hdrobject);
                    Array.Copy(buffer, 0, data, 0, headerlength);
                    lock (lockobject)
                    {
                        TalnerelDebug.LogMessage("WebServerReceiveThread(" + socketid + "): Sending data to proxy:Length-" + (headerlength + numread));
                        AetherInterface.aether_send(0, connID, data, headerlength + numread);
                        
                    }
                }
                while (numread > 0);
                // The client stays in socketMap until a close frame removes it.
                webServerClient.Close();
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage(e.Message);
            }
        }

        public void VirtualChannelReceiveThread(Object parameter)
        {
            try
            {
                int bytesRead = 0;
                VideoBoostHeader hdr = new VideoBoostHeader();
                int headerlen = Marshal.SizeOf(hdr);
                byte[] hdrbytes = new byte[headerlen];
                do
                {
                    // A return of 0 means the stream ended, which ends the loop.
                    bytesRead = vidbstStream.Read(hdrbytes, 0, headerlen);
                    if (bytesRead > 0)
                    {
                        hdr = (VideoBoostHeader)(Utility.ByteArrayToStructure(ref hdrbytes, typeof(VideoBoostHeader)));
                        if (hdr.controlId == VB_TCP_OPEN)
                        {
                            InitializeWebServerSocket(hdr.socketId);
                        }
                        else if (hdr.controlId == VB_TCP_CLOSE)
                        {
                            DestroyWebServerSocket(hdr.socketId);
                        }
                        else if (hdr.controlId == VB_TCP_DATA)
                        {
                            SendDataToWebServer(hdr.socketId, hdr.dataLength);
                        }
                    }
                } while (bytesRead > 0);

            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VCReceiveThread exception returning;error=" + e.Source + e.ToString());
            }

            try
            {
                // Raised on every exit, whether the stream ended normally or an exception
                // occurred; a throwing callback is only logged.
                channelCloseNotification();
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VCReceiveThread: " + e.Message);
            }
            TalnerelDebug.LogMessage("VCReceiveThread Exiting");
        }

        /// <summary>
        /// Incoming frames are handled by the receive thread, not here.
        /// </summary>
        int Channel.CommandHandler(String fromaddr, byte[] command, int length)
        {
            return 0;
        }
    }
}
