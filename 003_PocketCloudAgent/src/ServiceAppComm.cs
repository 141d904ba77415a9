using System;
using System.Net.Sockets;
using System.Net;

namespace PocketCloudAgent
{
    public class AppServiceCommandFormat
    {
        public string addr;
        public string data;
    }

    public class ServiceAppComm
    {
        // All well known Commands
        public const int CMD_LOGIN = 1;
        public const int CMD_CONNECT = 2;
        public const int CMD_DESTROY = 3;
        public const int CMD_GETSTATE = 4;
        public const int CMD_VIRTUALCHANNEL = 5;
        public const int CMD_SETVNCPORT = 6;
        public const int CMD_SAVESTARTUPSETTINGS = 7;
        public const int CMD_SETNOTIFYPORT = 8;
        public const int CMD_SAVEFOLDERCONFIG = 9;
        public const int CMD_SAVEFBENABLESETTINGS = 10;
        public const int CMD_CHANGEDEBUGSETTINGS = 11;
        public const int CMD_UPDATEPRESENCE = 12;


        // All Notify commands
        public const int NOTIFY_PRESENCE_MSG = 0x1000;
        public const int NOTIFY_VIRTUAL_CHANNEL = 0x1001;
        public const int NOTIFY_LOGIN = 0x1002;
        public const int NOTIFY_LOGOUT = 0x1003;
        public const int NOTIFY_SERVICESTART = 0x1004;
        public const int NOTIFY_SERVICESTOP = 0x1005;

        // Client to Server Connection related
        NetworkStream connStream = null;
        TcpListener tcpControlListener = null;
        int readTimeoutValue = 5000;

        public int InitServAppCommStream(int port)
        {
            try
            {
                // Bound to the loopback address, so only processes on this machine can connect.
                tcpControlListener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                tcpControlListener.Start();
                // Returns 0 on success and -1 on failure, with the exception logged instead of
                // thrown.
                return (0);
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceAppComm- InitServAppCommStream():  " + e.ToString());
                return (-1);
            }
        }

        public int StopStream(NetworkStream commandStream)
        {
            try
            {
                commandStream.Close();
            }
            catch (Exception)
            {
                //nothing to do if we cant stop the stream
            }
            return 0;
        }

        public int StopComm()
        {
            //close all the streams (socket servers)
            this.StopStream(connStream);
            try
            {
                this.tcpControlListener.Stop();
            }
            catch (Exception)
            {
                //nothing to do if tcp listener fails to stop
            }
            return (0);
        }

        /// <summary>
        /// Blocks until a client connects. Returns null on any failure, including a listener that
        /// was never started or has been stopped, so callers must check for null.
        /// </summary>
        public NetworkStream AcceptConnection()
        {
            try
            {
                TcpClient tcpControlClient = this.tcpControlListener.AcceptTcpClient();
                NetworkStream ns = tcpControlClient.GetStream();
                return (ns);
            }
            catch (Exception)
            {             
            }

            return null;
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure. The timeout given here becomes the default that
        /// ReadData uses.
        /// </summary>
        public int Connect(int server_port, int read_timeout)
        {
            //open a network stream to the client
            try
            {
                Utility.LogMessage("Trying to connect to service on port : " + server_port);
                TcpClient tcpControlClient = new TcpClient("127.0.0.1", server_port);
                connStream = tcpControlClient.GetStream();
                this.readTimeoutValue = read_timeout;
                return (0);
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceAppComm- Connect():  " + e.ToString());
            }
            return (-1);
        }

        public int WriteData(byte[] buffer,int  length)
        {
            // The lock keeps writes from several threads from interleaving their bytes on the
            // shared stream.
            lock (this)
            {
                connStream.Write(buffer, 0, length);
            }

            return (0);
        }

        public int ReadData(ref byte[] buffer, int offset, int length, int readtimeout)
        {
            // A readtimeout of 0 or less falls back to the value set in Connect, or 5000 ms if
            // Connect never set one. Read can return fewer bytes than length, and it returns 0
            // once the peer closes.
            connStream.ReadTimeout = readtimeout > 0 ? readtimeout : readTimeoutValue;                    
                return connStream.Read(buffer, offset, length);
        }
    }  
}
