using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LitJson;

namespace PocketCloudAgent
{
    /// <summary>
    /// Sends one chat message (PocketCloudService.SendXmppMessage). datalength is the number of
    /// UTF-8 bytes of data.
    /// </summary>
    public delegate int SendXmppMessageDelegate(string addr, string data, int datalength);

    /// <summary>
    /// Runs the commands that come in chat messages. A message is a JSON CommandInfo.XmppCommandT;
    /// its cmdId and data (the JSON request) go to a WysebCommandHandler whose channel this is, and
    /// every reply of the handler goes back to the sender as an XmppCommandT with the request's
    /// index and cmdId. Replies that carry raw bytes (CommandInfo.IsResposeHasBinaryData) are
    /// stored as a file under the web server root and sent by their address in url.
    /// </summary>
    public class XmppHttpVirtualChannel : Channel
    {
        // Requests whose replies may still come; the oldest are forgotten first.
        private const int MAX_PENDING_REQUESTS = 256;
        private const string BINARY_REPLY_FOLDER = "xmpp";

        private class XmppRequestInfo
        {
            public string fromAddr;
            public CommandInfo.XmppCommandT request;
        }

        private WysebCommandHandler xmppCommandHandler;
        private SendXmppMessageDelegate sendXmppMessage;
        private string webServerPath;
        private int webServerPort;

        // The handler numbers replies by nSeqNo; each request gets its own number here.
        private Dictionary<int, XmppRequestInfo> requestTable = new Dictionary<int, XmppRequestInfo>();
        private Queue<int> requestOrder = new Queue<int>();
        private int lastSeqNo = 0;
        private System.Object requestLock = new System.Object();
        private System.Object commandLock = new System.Object();

        public XmppHttpVirtualChannel(ref IconHelper iconHelper, ref WysebAccessList accessList, SendXmppMessageDelegate SendXmppMessage, string webserverpath, int webserverport)
        {
            sendXmppMessage = SendXmppMessage;
            webServerPath = webserverpath;
            webServerPort = webserverport;
            xmppCommandHandler = new WysebCommandHandler(this, ref iconHelper, ref accessList, "", webServerPath, webServerPort, CommandInfo.AppType.APPTYPE_SERVICE);
        }

        int Channel.InitializeServer(string vc_name, int usage, int port)
        {
            return 0;
        }

        int Channel.DestroyServer()
        {
            return ((CommandHandlerIntf)xmppCommandHandler).CloseClient();
        }

        int Channel.ChangeMessageHandler(MessageHandler handler)
        {
            return 0;
        }

        int Channel.CommandHandler(string fromaddr, byte[] command, int length)
        {
            try
            {
                string message = Encoding.UTF8.GetString(command, 0, length);

                object o = new CommandInfo.XmppCommandT();
                Utility.GetObjectFromJson(message, ref o);
                CommandInfo.XmppCommandT request = (CommandInfo.XmppCommandT)o;

                CommandInfo.CommandT commandt = new CommandInfo.CommandT();
                commandt.nSeqNo = AddRequest(fromaddr, request);
                commandt.nCommandId = request.cmdId;
                commandt.nDataSize = (request.data == null) ? 0 : Encoding.UTF8.GetByteCount(request.data);

                Utility.LogMessage("XmppHttpVirtualChannel: command " + request.cmdId + " index " + request.index + " from " + fromaddr);

                // One command at a time: the handler keeps its replies in progress in its own fields
                lock (commandLock)
                {
                    xmppCommandHandler.ProcessFileExplorerJsonCommands(commandt, request.data);
                }
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("XmppHttpVirtualChannel: message from " + fromaddr + " not processed; " + e.Message);
            }
            return -1;
        }

        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout)
        {
            XmppRequestInfo info = null;
            lock (requestLock)
            {
                requestTable.TryGetValue(command.nSeqNo, out info);
            }
            if (info == null)
            {
                Utility.LogMessage("XmppHttpVirtualChannel: no request for reply " + command.nCommandId + " seq " + command.nSeqNo);
                return -1;
            }

            try
            {
                // The request's index, cmdId, token, jid and fromAddr go back with every reply
                CommandInfo.XmppCommandT reply = info.request;
                reply.data = "";
                reply.url = null;

                if (data != null && data.Length > 0)
                {
                    if (CommandInfo.IsResposeHasBinaryData(command.nCommandId))
                    {
                        reply.url = StoreBinaryReply(data);
                    }
                    else
                    {
                        reply.data = Encoding.UTF8.GetString(data);
                    }
                }

                string message = JsonMapper.ToJson(reply);
                return sendXmppMessage(info.fromAddr, message, Encoding.UTF8.GetByteCount(message));
            }
            catch (Exception e)
            {
                Utility.LogMessage("XmppHttpVirtualChannel: reply to " + info.fromAddr + " not sent; " + e.Message);
            }
            return -1;
        }

        private int AddRequest(string fromaddr, CommandInfo.XmppCommandT request)
        {
            lock (requestLock)
            {
                lastSeqNo++;
                if (lastSeqNo <= 0)
                {
                    lastSeqNo = 1;
                }

                XmppRequestInfo info = new XmppRequestInfo();
                info.fromAddr = fromaddr;
                info.request = request;
                requestTable[lastSeqNo] = info;
                requestOrder.Enqueue(lastSeqNo);

                while (requestOrder.Count > MAX_PENDING_REQUESTS)
                {
                    requestTable.Remove(requestOrder.Dequeue());
                }
                return lastSeqNo;
            }
        }

        /// <summary>
        /// Writes the reply bytes, exactly as they would go on the phone's file channel, to
        /// webServerPath/xmpp/(MD5 of the bytes).bin and returns the web server's address of it.
        /// </summary>
        private string StoreBinaryReply(byte[] data)
        {
            string name;
            using (MD5 md5 = MD5.Create())
            {
                name = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower() + ".bin";
            }

            string folder = Path.Combine(webServerPath, BINARY_REPLY_FOLDER);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string filename = Path.Combine(folder, name);
            if (!File.Exists(filename))
            {
                string tempname = filename + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(tempname, data);
                try
                {
                    File.Move(tempname, filename);
                }
                catch (IOException)
                {
                    // Another reply with the same bytes was stored first
                    File.Delete(tempname);
                }
            }

            return "http://127.0.0.1:" + webServerPort + "/" + BINARY_REPLY_FOLDER + "/" + name;
        }
    }
}
