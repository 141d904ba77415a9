/*
 * Connects chat messages to a program in the user session over one NetworkStream.
 * ApplicationStreamHandler starts a background reader as soon as it is built. That reader forwards
 * each framed XML message it reads through PocketCloudService.SendXmppMessage, while WriteCommand
 * frames outgoing ones under streamLock. ApplicationVirtualChannel is the Channel face of the
 * handler and turns CommandHandler calls into WriteCommand calls. Whichever side first sees the
 * stream end, fail or get closed runs CloseStream, which marks the stream closed once and then
 * calls changeHandler so the service takes the chat messages back.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace PocketCloudAgent
{
    /// <summary>
    /// The link to the user-session program, the stream it opened to the port of CMD_VCCONNECT.
    /// Both ways a message is an AppServiceCommandFormat written by XmlSerializer as UTF-8 XML,
    /// preceded by its length in bytes (little-endian Int32). Chat messages go to the program with
    /// addr = the sender; what the program writes is sent as a chat message to its addr. When the
    /// stream closes, changeHandler gives the chat messages back to the service.
    /// </summary>
    public class ApplicationStreamHandler
    {
        /// <summary>
        /// Upper bound on a message body in bytes (1 MiB). The reader checks the length header
        /// against it before allocating, and it also rejects zero and negative lengths.
        /// </summary>
        public const int MAX_MESSAGE_SIZE = 1048576;

        private NetworkStream appStream;
        private ChangeCommandHandler changeHandler;
        private Thread readThread;
        /// <summary>
        /// Starts true, and only CloseStream sets it false, under streamLock. It never turns true
        /// again, so one handler serves exactly one connection.
        /// </summary>
        private bool bStreamOpen = true;
        private System.Object streamLock = new System.Object();
        private XmlSerializer serializer = new XmlSerializer(typeof(AppServiceCommandFormat));
        /// <summary>
        /// The constructor adds a single empty-prefix, empty-namespace mapping, which keeps the
        /// serializer from writing xmlns:xsi and xmlns:xsd attributes on the root element.
        /// </summary>
        private XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();

        public ApplicationStreamHandler(NetworkStream stream, ChangeCommandHandler changehandler)
        {
            appStream = stream;
            changeHandler = changehandler;
            noNamespaces.Add("", "");

            // The reader starts inside the constructor, after both fields are set, so messages can
            // flow before the caller has stored the handler. Because it is a background thread, it
            // does not keep the process alive.
            readThread = new Thread(this.ApplicationReceiveThread);
            readThread.IsBackground = true;
            readThread.Start();
        }

        public bool IsStreamOpen()
        {
            return bStreamOpen;
        }

        /// <summary>
        /// Returns 0 once both header and body are written, and -1 otherwise. A closed stream or a
        /// failed write hands the chat messages back through changeHandler. A serialization failure
        /// does not, since nothing reached the stream.
        /// </summary>
        public int WriteCommand(AppServiceCommandFormat command)
        {
            if (bStreamOpen == false)
            {
                // The program left before the chat messages were switched to it: switch them back
                Utility.LogMessage("ApplicationStreamHandler: application stream is closed");
                changeHandler();
                return -1;
            }

            byte[] xml = null;
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlWriterSettings settings = new XmlWriterSettings();
                // Passing false drops the UTF-8 byte order mark, so the length prefix counts only
                // the XML bytes the reader will parse.
                settings.Encoding = new UTF8Encoding(false);
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    serializer.Serialize(writer, command, noNamespaces);
                }
                xml = memoryStream.ToArray();
            }
            catch (Exception e)
            {
                Utility.LogMessage("ApplicationStreamHandler: message to " + command.addr + " cannot be written as XML; " + e.Message);
                return -1;
            }

            try
            {
                // Example: a 300-byte body gets the header 2C 01 00 00 on a little-endian machine.
                byte[] header = BitConverter.GetBytes(xml.Length);
                // Header and body go out under one lock, so frames from concurrent writers cannot
                // interleave. CloseStream takes the same lock, so it cannot close the stream
                // between the two writes.
                lock (streamLock)
                {
                    appStream.Write(header, 0, header.Length);
                    appStream.Write(xml, 0, xml.Length);
                }
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("ApplicationStreamHandler: write failed; " + e.Message);
                CloseStream();
            }
            return -1;
        }

        public void CloseStream()
        {
            // Only the first caller gets past the check and later calls return at once, so
            // CloseStream reaches changeHandler at most once.
            lock (streamLock)
            {
                if (bStreamOpen == false)
                {
                    return;
                }
                bStreamOpen = false;
                try
                {
                    appStream.Close();
                }
                catch (Exception)
                {
                }
            }

            Utility.LogMessage("ApplicationStreamHandler: application stream closed");
            changeHandler();
        }

        /// <summary>
        /// NetworkStream.Read may return fewer bytes than asked, so this loops until all length
        /// bytes are in. It returns false when Read returns 0 at end of stream, even partway
        /// through a frame.
        /// </summary>
        private bool ReadFully(byte[] buffer, int length)
        {
            int offset = 0;
            while (offset < length)
            {
                int bytesRead = appStream.Read(buffer, offset, length - offset);
                if (bytesRead <= 0)
                {
                    return false;
                }
                offset += bytesRead;
            }
            return true;
        }

        public void ApplicationReceiveThread(Object parameter)
        {
            try
            {
                byte[] header = new byte[sizeof(Int32)];
                while (ReadFully(header, header.Length))
                {
                    // Valid lengths run from 1 to MAX_MESSAGE_SIZE. Anything else ends the loop,
                    // because once a header is wrong the stream can no longer be split into
                    // frames.
                    int length = BitConverter.ToInt32(header, 0);
                    if (length <= 0 || length > MAX_MESSAGE_SIZE)
                    {
                        Utility.LogMessage("ApplicationStreamHandler: invalid message length " + length);
                        break;
                    }

                    byte[] xml = new byte[length];
                    if (ReadFully(xml, length) == false)
                    {
                        break;
                    }

                    // A body that fails to deserialize is logged and skipped. Its bytes were
                    // already fully consumed, so the next header is still aligned.
                    try
                    {
                        AppServiceCommandFormat command = (AppServiceCommandFormat)serializer.Deserialize(new MemoryStream(xml));
                        string data = (command.data == null) ? "" : command.data;
                        Utility.LogMessage("ApplicationStreamHandler: sending message to " + command.addr);
                        // The length passed is the UTF-8 byte count, not the character count: "é"
                        // is 1 character but 2 bytes.
                        PocketCloudService.SendXmppMessage(command.addr, data, Encoding.UTF8.GetByteCount(data));
                    }
                    catch (Exception e)
                    {
                        Utility.LogMessage("ApplicationStreamHandler: message not understood; " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogMessage("ApplicationStreamHandler: " + e.Message);
            }
            // Every way out of the loop ends here (end of stream, a bad length or a read
            // exception), and each one hands the chat messages back.
            CloseStream();
        }
    }

    /// <summary>
    /// Hands the chat messages to the user-session program while it is connected.
    /// </summary>
    public class ApplicationVirtualChannel : Channel
    {
        private ApplicationStreamHandler appStreamHandler;

        public ApplicationVirtualChannel(ApplicationStreamHandler handler)
        {
            appStreamHandler = handler;
        }

        public bool IsChannelValid()
        {
            return appStreamHandler.IsStreamOpen();
        }

        /// <summary>
        /// There is nothing to set up because the stream already exists when this channel is built,
        /// so the arguments are ignored and 0 is returned.
        /// </summary>
        int Channel.InitializeServer(string vc_name, int usage, int port)
        {
            return 0;
        }

        int Channel.DestroyServer()
        {
            appStreamHandler.CloseStream();
            return 0;
        }

        /// <summary>
        /// Always returns -1: this channel does not carry virtual channel commands.
        /// </summary>
        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout)
        {
            return -1;
        }

        int Channel.ChangeMessageHandler(MessageHandler handler)
        {
            return 0;
        }

        int Channel.CommandHandler(string fromaddr, byte[] command, int length)
        {
            AppServiceCommandFormat message = new AppServiceCommandFormat();
            message.addr = fromaddr;
            message.data = Encoding.UTF8.GetString(command, 0, length);
            int status = appStreamHandler.WriteCommand(message);
            if (status != 0 && appStreamHandler.IsStreamOpen() == false)
            {
                // The program has left and the chat messages are the service's again: this one too
                AetherInterface.XmppMessageHandler handler = AetherInterface.xmppHandler;
                if (handler != null)
                {
                    handler(fromaddr, command, length);
                }
            }
            return status;
        }
    }
}
