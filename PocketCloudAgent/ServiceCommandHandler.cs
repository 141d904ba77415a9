using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace PocketCloudAgent
{
    /// <summary>
    /// The wizard's client of the service's control port. Each command is an XML document
    /// (Root/CommandId/...) that PocketCloudService.ProcessCommands reads; the service answers
    /// with Root/CommandId/Result/Data (PocketCloudService.SendResponse), always
    /// PocketCloudService.DEF_CMD_SIZE bytes long, padded with zeros.
    /// </summary>
    public class ServiceCommandHandler
    {
        // A login can take the service's LoginTimeout (60 s when the configuration has none);
        // the reply is waited for that long and this margin more.
        private const int DEFAULT_LOGIN_TIMEOUT = 60000;
        private const int REPLY_MARGIN = 30000;

        private ServiceAppComm serviceComm = null;

        /// <summary>
        /// The wizard passes nulls: it listens for no notifications from the service.
        /// </summary>
        public ServiceCommandHandler(object a, object b, object c, object d)
        {
        }

        /// <summary>
        /// Signs the service in with the account. Returns 0 on success, else the service's
        /// StatusCode, or AGENT_URL_CONNECTION_FAILED_ERROR when the service cannot be reached.
        /// </summary>
        public int Login(string username, string password)
        {
            Utility.LogMessage("ServiceCommandHandler: Login " + username);
            int result = SendCommand((int)CommandInfo.COMMAND_ID.CMD_LOGIN, username, password);
            Utility.LogMessage("ServiceCommandHandler: Login returned " + result);
            return result;
        }

        /// <summary>
        /// Closes the link to the service. The service stays signed in.
        /// </summary>
        public void CloseServiceLink()
        {
            Utility.LogMessage("ServiceCommandHandler: closing the link to the service");
            lock (this)
            {
                if (serviceComm != null)
                {
                    serviceComm.StopComm();
                    serviceComm = null;
                }
            }
        }

        /// <summary>
        /// Asks the service to send its presence again.
        /// </summary>
        public void UpdatePresence()
        {
            Utility.LogMessage("ServiceCommandHandler: UpdatePresence");
            int result = SendCommand((int)CommandInfo.COMMAND_ID.CMD_UPDATE_PRESENCE, null, null);
            Utility.LogMessage("ServiceCommandHandler: UpdatePresence returned " + result);
        }

        /// <summary>
        /// Sends one command on the link (connecting first when there is none) and returns the
        /// Result of the reply. A failed link is dropped, so the next command connects again. A
        /// kept link that the service has closed meanwhile (it was restarted) is opened again
        /// and the command sent once more: the closed link cannot have carried it.
        /// </summary>
        private int SendCommand(int commandId, string username, string password)
        {
            lock (this)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    bool keptLink = (serviceComm != null);
                    try
                    {
                        if (serviceComm == null)
                        {
                            int port = Utility.GetIntegerConfigValue("ControlPort", 27840);
                            int timeout = Utility.GetIntegerConfigValue("LoginTimeout", DEFAULT_LOGIN_TIMEOUT) + REPLY_MARGIN;
                            ServiceAppComm comm = new ServiceAppComm();
                            if (comm.Connect(port, timeout) != 0)
                            {
                                return (int)StatusCode.AGENT_URL_CONNECTION_FAILED_ERROR;
                            }
                            serviceComm = comm;
                        }

                        byte[] request = GetCommandXml(commandId, username, password);
                        serviceComm.WriteData(request, request.Length);

                        byte[] reply = new byte[PocketCloudService.DEF_CMD_SIZE];
                        int received = 0;
                        while (received < reply.Length)
                        {
                            int numBytes = serviceComm.ReadData(ref reply, received, reply.Length - received, 0);
                            if (numBytes <= 0)
                            {
                                throw new EndOfStreamException("The service closed the link");
                            }
                            received += numBytes;
                        }
                        return GetResult(reply);
                    }
                    catch (Exception exp)
                    {
                        Utility.LogMessage("ServiceCommandHandler- SendCommand(" + commandId + "): " + exp.Message);
                        if (serviceComm != null)
                        {
                            serviceComm.StopComm();
                            serviceComm = null;
                        }
                        if (!keptLink || !IsLinkClosed(exp))
                        {
                            break;
                        }
                    }
                }
            }
            return (int)StatusCode.AGENT_URL_CONNECTION_FAILED_ERROR;
        }

        /// <summary>
        /// The service closed the link: the read ended, or the write or read was refused or reset.
        /// Not a read that ran out of time (TimedOut; WouldBlock under Mono).
        /// </summary>
        private static bool IsLinkClosed(Exception exp)
        {
            if (exp is EndOfStreamException)
            {
                return true;
            }
            SocketException socketError = exp.InnerException as SocketException;
            return exp is IOException && socketError != null && socketError.SocketErrorCode != SocketError.TimedOut
                   && socketError.SocketErrorCode != SocketError.WouldBlock;
        }

        private static byte[] GetCommandXml(int commandId, string username, string password)
        {
            MemoryStream DataStream = new MemoryStream();
            XmlTextWriter Writer = new XmlTextWriter(DataStream, new UTF8Encoding(false));

            Writer.WriteStartDocument();
            Writer.WriteStartElement("Root");

            Writer.WriteStartElement("CommandId");
            Writer.WriteValue(commandId.ToString());
            Writer.WriteEndElement();

            if (username != null)
            {
                Writer.WriteStartElement("Username");
                Writer.WriteValue(username);
                Writer.WriteEndElement();

                Writer.WriteStartElement("Password");
                Writer.WriteValue(password);
                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
            Writer.WriteEndDocument();
            Writer.Flush();
            return DataStream.ToArray();
        }

        /// <summary>
        /// Reads Result from the reply. The zeros after the document are not read.
        /// </summary>
        private static int GetResult(byte[] reply)
        {
            int length = Array.IndexOf(reply, (byte)0);
            XmlTextReader reader = new XmlTextReader(new MemoryStream(reply, 0, (length < 0) ? reply.Length : length));
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Result"))
                {
                    reader.Read();
                    return Int32.Parse(reader.Value);
                }
            }
            throw new InvalidDataException("The reply has no Result");
        }
    }
}
