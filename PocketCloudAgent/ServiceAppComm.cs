using System;
using System.Net;
using System.Net.Sockets;


namespace PocketCloudAgent
{
    /*class used for communication between service CloudAgentService and
     * application process used for user contexet.
    **/
    public class ServiceAppComm
    {
        public const int CMD_LOGIN                  = 0x1;
        public const int CMD_CONNECT                = 0x2;
        public const int CMD_DESTROY                = 0x3;
        public const int CMD_GETSTATE               = 0x4;
        public const int CMD_VIRTUALCHANNEL         = 0x5;        
        public const int CMD_SETVNCPORT             = 0x6;
        public const int CMD_SAVESTARTUPSETTINGS    = 0x7;
        public const int CMD_SETNOTIFYPORT          = 0x8;
        public const int CMD_SAVEFOLDERCONFIG       = 0x9;
        public const int CMD_SAVEFBENABLESETTINGS   = 0xA;
        public const int CMD_CHANGEDEBUGSETTINGS    = 0xB;
        public const int CMD_UPDATEPRESENCE         = 0xC;

        public const int NOTIFY_PRESENCE_MSG        = 0x1000;
        public const int NOTIFY_VIRTUAL_CHANNEL     = 0x1001;        
        public const int NOTIFY_LOGIN               = 0x1002;
        public const int NOTIFY_LOGOUT              = 0x1003;
        public const int NOTIFY_SERVICESTART        = 0x1004;
        public const int NOTIFY_SERVICESTOP         = 0x1005;

        private NetworkStream connStream;
        /// <summary>
        /// Default read timeout in milliseconds, used when ReadData is given zero or less; Connect
        /// replaces it.
        /// </summary>
        private int readTimeoutValue = 5000;
        private TcpListener tcpControlListener;

        public int InitServAppCommStream(int port)
        {
            try
            {
                // Bound to loopback only, so only local processes can connect; returns 0 on
                // success and -1, after logging, if binding or starting fails.
                tcpControlListener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                tcpControlListener.Start();
                return 0;
            }
            catch (Exception exp)
            {
                Utility.LogMessage("ServiceAppComm- InitServAppCommStream():  " + exp.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Swallows any exception, including one from a null stream, and always returns 0.
        /// </summary>
        public int StopStream(NetworkStream commandStream)
        {
            try
            {
                commandStream.Close();
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Closes only connStream; streams handed out by AcceptConnection are not kept here and
        /// stay open. Stopping the listener makes a blocked AcceptConnection fail and return null.
        /// </summary>
        public int StopComm()
        {
            StopStream(connStream);
            try
            {
                tcpControlListener.Stop();
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Blocks until a client connects and returns its stream; the TcpClient itself is not kept,
        /// and any failure gives null.
        /// </summary>
        public NetworkStream AcceptConnection()
        {
            try
            {               
                TcpClient tcpClient = tcpControlListener.AcceptTcpClient();
                return tcpClient.GetStream();
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Returns 0 once connected or -1 after logging; read_timeout becomes the default for later
        /// ReadData calls.
        /// </summary>
        public int Connect(int server_port, int read_timeout)
        {
            try
            {
                Utility.LogMessage("Trying to connect to service on port : "+server_port);
                TcpClient tcpClient = new TcpClient("127.0.0.1", server_port);
                connStream = tcpClient.GetStream();
                readTimeoutValue = read_timeout;
                return 0;
            }
            catch (Exception exp)
            {
                Utility.LogMessage("ServiceAppComm- Connect():  " + exp.ToString());
            }

            return -1;
        }

        /// <summary>
        /// Locks on this so writes from several threads do not interleave; stream exceptions, and
        /// the null reference before any Connect, reach the caller, and otherwise it returns 0.
        /// </summary>
        public int WriteData(Byte[] buffer, int length)
        {
            lock (this)
            {
                connStream.Write(buffer, 0, length);
            }
            return 0;
        }

        /// <summary>
        /// Returns the number of bytes actually read, which can be less than length, and 0 when the
        /// peer closes; a timeout surfaces as an IOException.
        /// </summary>
        public int ReadData(ref byte[] buffer, int offset, int length, int readtimeout)
        {
            connStream.ReadTimeout = (readtimeout > 0) ? readtimeout : readTimeoutValue;
            return connStream.Read(buffer, offset, length);
        }
    }    
}
