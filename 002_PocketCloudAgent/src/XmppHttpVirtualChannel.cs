using System;

namespace PocketCloudAgent
{
    public delegate int SendXmppMessageDelegate(string addr, string data, int datalength);

    /// <summary>
    /// Runs chat-message commands (issue 8: not finished yet).
    /// </summary>
    public class XmppHttpVirtualChannel : Channel
    {
        public XmppHttpVirtualChannel(ref IconHelper iconHelper, ref WysebAccessList accessList, SendXmppMessageDelegate sendXmppMessage, string webServerPath, int webServerPort)
        {
        }

        int Channel.InitializeServer(string vc_name, int usage, int port) { return 0; }
        int Channel.DestroyServer() { return 0; }
        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout) { return -1; }
        int Channel.ChangeMessageHandler(MessageHandler handler) { return 0; }
        int Channel.CommandHandler(string fromaddr, byte[] command, int length) { return 0; }
    }
}
