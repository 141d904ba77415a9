/*
 * Carries CommandInfo.CommandT commands both ways over one stream for one connection id.
 * ChangeMessageHandler must set wysebHandler before InitializeServer starts the background thread.
 * That thread calls InitializeClient, then reads each fixed-size header and its nDataSize payload
 * bytes, copies the payload to unmanaged memory and hands both to ProcessVirtualChannelCommands.
 * It calls CloseClient when the stream ends or fails. Outgoing commands are serialized with their
 * payload and sent through aether_send under a static lock.
 */
using System;
using LitJson;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

namespace PocketCloudAgent
{
    /// <summary>
    /// ChangeMessageHandler casts the MessageHandler it receives to this type to get the command
    /// handler.
    /// </summary>
    internal class WysebMessageHandler : MessageHandler
    {
        public CommandHandlerIntf handler;
    }

    internal class WysebStreamChannel : Channel
    {
        /// <summary>
        /// Static, so sends from every channel instance in the process are serialized, not only
        /// this instance's.
        /// </summary>
        private static object lockobj = new object();
        public const int DEF_INPUT_SIZE = 8192;
        public Stream wysebStream;
        private int connID = -1;
        public CommandHandlerIntf wysebHandler;
        private Thread vcThread;
        public WysebStreamChannel(int connid, Stream stream)
        {
            connID = connid;
            wysebStream = stream;
        }

        int Channel.InitializeServer(String vc_name, int usage, int port)
        {
            vcThread = new Thread(this.VirtualChannelReceiveThread);
            vcThread.IsBackground = true;
            vcThread.Start();
            return 0;
        }
        int Channel.DestroyServer()
        {
            try
            {
                // Closing ends the receive thread's loop, which leads to CloseClient; any error
                // from Close is ignored.
                wysebStream.Close();
            }
            catch (Exception )
            {
            }

            return 0;
        }

        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout)
        {
            lock (lockobj)
            {
                try
                {
                    if (data == null) data = new byte[0]; // an empty reply is a header alone
                    Object cmd = command;
                    byte[] cmdbytes = Utility.StructureToByteArray(ref cmd);
                    byte[] datatosend = new byte[cmdbytes.Length + data.Length];
                    System.Buffer.BlockCopy(cmdbytes, 0, datatosend, 0, cmdbytes.Length);
                    System.Buffer.BlockCopy(data, 0, datatosend, cmdbytes.Length, data.Length);

                    TalnerelDebug.LogMessage("Sending command_id:" + command.nCommandId.ToString() + " with size=" + data.Length.ToString());
                    // Returns the result of aether_send; -1 comes only when building or sending
                    // the buffer threw.
                    return AetherInterface.aether_send(0, connID, datatosend, datatosend.Length);
                }
                catch (Exception e)
                {
                    TalnerelDebug.LogMessage("SendVirtualChannelCommand:" + e.Message);
                }
            }
            return -1;
        }
        int Channel.ChangeMessageHandler(MessageHandler handler)
        {
            // A MessageHandler of any other type makes this cast throw.
            wysebHandler = ((WysebMessageHandler)handler).handler;
            return 0;
        }
        public void VirtualChannelReceiveThread(Object parameter)
        {
            TalnerelDebug.LogMessage("WysebStreamChannel: VirtualChannelReceiveThread started to receive data");
            try
            {
                wysebHandler.InitializeClient();
                int bytesRead = 0;
                CommandInfo.CommandT cmd = new CommandInfo.CommandT();
                // The header size is the marshaled size of CommandT, which must match the peer's
                // layout byte for byte.
                int bytesToRead = Marshal.SizeOf(cmd);
                byte[] cmdbytes = new byte[bytesToRead];
                int totalBytesRead = 0;
                do
                {
                    IntPtr dataptr = IntPtr.Zero;
                    // Reading at offset totalBytesRead assembles a header split across several
                    // reads before it is decoded.
                    bytesRead = wysebStream.Read(cmdbytes, totalBytesRead, bytesToRead - totalBytesRead);
                    if (bytesRead > 0)
                    {
                        totalBytesRead += bytesRead;
                        if (totalBytesRead != bytesToRead)
                        {
                            TalnerelDebug.LogMessage("We need to retry for more data; bytesRead =" + bytesRead + ";bytesToRead =" + bytesToRead);
                            // continue jumps to the while test, which sees bytesRead > 0 and reads
                            // the rest of the header.
                            continue;
                        }
                        // Reset so the same counter can now count payload bytes.
                        totalBytesRead = 0;
                        cmd = (CommandInfo.CommandT)(Utility.ByteArrayToStructure(ref cmdbytes, typeof(CommandInfo.CommandT)));
                        if (cmd.nDataSize > 0)
                        {
                            using (MemoryStream received = new MemoryStream())
                            {
                                byte[] chunk = new byte[DEF_INPUT_SIZE];
                                do
                                {
                                    // Never asks for more than the bytes still due, so the next
                                    // header stays in the stream. For example, nDataSize 20000
                                    // reads at most 8192, 8192, then 3616.
                                    bytesRead = wysebStream.Read(chunk, 0, Math.Min(chunk.Length, cmd.nDataSize - totalBytesRead));
                                    if (bytesRead > 0)
                                    {
                                        received.Write(chunk, 0, bytesRead);
                                        totalBytesRead += bytesRead;
                                    }
                                }
                                while ((totalBytesRead != cmd.nDataSize) && (bytesRead > 0));

                                // Unmanaged memory is allocated only for a complete payload; when
                                // nDataSize is 0 the handler gets IntPtr.Zero.
                                if (totalBytesRead == cmd.nDataSize)
                                {
                                    byte[] data = received.ToArray();
                                    dataptr = Marshal.AllocHGlobal((data.Length));
                                    Marshal.Copy(data, 0, dataptr, data.Length);
                                }
                            }
                        }
                        if (cmd.nDataSize > 0 && totalBytesRead != cmd.nDataSize)
                            break; // the stream ended inside the command's data
                        totalBytesRead = 0;
                        Utility.LogMessage(String.Format("[{0}] Received command id: {1}", connID, cmd.nCommandId));
                        // The payload pointer is freed as soon as the handler returns, so the
                        // handler must copy anything it keeps; freeing IntPtr.Zero does nothing.
                        wysebHandler.ProcessVirtualChannelCommands(true, cmd, dataptr);
                        Marshal.FreeHGlobal(dataptr);
                    }
                } while (bytesRead > 0);

            }
            catch (Exception e)
            {
                Utility.HandleException(e);
                TalnerelDebug.LogMessage("VCReceiveThread exception returning;error=" + e.Source + e.ToString());
            }
            TalnerelDebug.LogMessage("VCReceiveThread Exiting");
            // Runs after both a normal end and an exception, so the handler always gets to release
            // the client.
            wysebHandler.CloseClient();
        }

        int Channel.CommandHandler(String fromaddr, byte[] command, int length)
        {
            return 0;
        }
    }
}
