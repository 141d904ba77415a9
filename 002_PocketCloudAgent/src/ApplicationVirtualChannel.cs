using System;
using System.Net.Sockets;

namespace PocketCloudAgent
{
    /// <summary>
    /// The link to the user-session program (issue 8: not finished yet).
    /// </summary>
    public class ApplicationStreamHandler
    {
        public ApplicationStreamHandler(NetworkStream stream, ChangeCommandHandler changeHandler)
        {
        }
    }

    public class ApplicationVirtualChannel : Channel
    {
        public ApplicationVirtualChannel(ApplicationStreamHandler handler)
        {
        }

        public bool IsChannelValid() { return false; }

        int Channel.InitializeServer(string vc_name, int usage, int port) { return 0; }
        int Channel.DestroyServer() { return 0; }
        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout) { return -1; }
        int Channel.ChangeMessageHandler(MessageHandler handler) { return 0; }
        int Channel.CommandHandler(string fromaddr, byte[] command, int length) { return 0; }
    }
}
