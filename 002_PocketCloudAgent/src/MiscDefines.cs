using System;

namespace PocketCloudAgent
{
    public delegate void ChangeCommandHandler();
    public delegate void TalnerelVideoBoostSeekCallback(string uri);
    public delegate void TalnerelWebServerCallback(int mgevent, TalnerelWebServerConnection conn, TalnerelWebServerRequestInfo ri);

    /// <summary>
    /// Transport contract shared by the channel implementations. The int results follow the native
    /// convention used in VirtualChannel.
    /// </summary>
    public interface Channel
    {
        int InitializeServer(string vc_name, int usage, int port);

        int DestroyServer();
        int SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout);

        int ChangeMessageHandler(MessageHandler handler);

        int CommandHandler(string fromaddr, byte[] command, int length);	
    }

    public interface CommandHandlerIntf
    {
        /// <summary>
        /// data_ptr points to native payload memory that is nDataSize bytes long.
        /// </summary>
        void ProcessVirtualChannelCommands(bool serialized, CommandInfo.CommandT command, IntPtr data_ptr);

        int InitializeClient();

        int CloseClient();
    }


    /// <summary>
    /// Both fields are native pointers to header strings that the native side owns.
    /// </summary>
    public struct TalnerelWebServerHeader
    {
        public IntPtr name;
        public IntPtr value;
    };
}
