using System;

namespace PocketCloudAgent
{
    public delegate void ChangeCommandHandler();
    public delegate int TalnerelVideoBoostSeekCallback(string uri);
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

    /// <summary>
    /// What a Channel hands its incoming commands to (see Channel.ChangeMessageHandler).
    /// </summary>
    public class MessageHandler
    {
    }

    /// <summary>
    /// Sign-in results reported by the messaging library (LOGIN_STATUS) and shown by the wizard.
    /// </summary>
    public enum StatusCode
    {
        AGENT_URL_CONNECTION_FAILED_ERROR = 1,
        AGENT_LOGIN_REJECTED_ERROR = 2,
        AGENT_UNREGISTERED_USER_ERROR = 3,
        AGENT_DEVICE_LIMIT_REACHED_ERROR = 4,
        AGENT_USERNAME_UPDATE_EMAIL_REQUIRED_ERROR = 5
    }

    /// <summary>
    /// Why a sign-in could not be made (PocketCloudService.GetNetworkStatus).
    /// </summary>
    public enum AetherLoginState
    {
        AETHER_LOGIN_NONETWORK = 6,
        I_AETHER_LOGIN_RETRY = 7
    }

    /// <summary>
    /// Event-log ids of the service.
    /// </summary>
    public enum TalnerelPocketCloudStatus
    {
        PocketCloudInitialization = 1
    }

    // Parameters handed to the threads of WysebCommandHandler.
    public class WPCWebThreadParams
    {
        public int seqNo;
        public string transId;
        public int last_percent;
    }

    public class WPCUploadParams
    {
        public byte[] request;
        public Channel wysebChannel;
        public int seqNo;
    }

    public class WPCThreadPoolParams
    {
        public Channel wysebChannel;
        public int seqNo;
        public string jsonRequest;
    }

    public class PrintThreadParams
    {
        public int seqNo;
        public string fileName;
        public string printerName;
        public Channel wysebChannel;
    }

    public class FolderActionParams
    {
        public CommandInfo.CommandT command;
        public string json_data;
    }
}
