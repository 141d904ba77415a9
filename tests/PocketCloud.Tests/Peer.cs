/*
 * Plays the phone side of the peer link over TCP to the service, sending frames with a 12-byte
 * header of three int32 values (type, connection, payload length) followed by the payload. A
 * background reader appends every incoming frame to a shared list, and also appends each SVC_DATA
 * payload to a byte buffer for its connection. Next waits for matching frames, while TakeReply
 * re-parses a connection's buffer as CommandT replies, since one reply can span peer frames and
 * one frame can hold several replies. Both wait on the frames lock, which the reader pulses for
 * every frame and which also guards the buffers. Channel binds a connection id to these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PocketCloud.Tests
{
    /// <summary>One frame of the AetherCommLib stand-in's peer protocol (README).</summary>
    public sealed class Frame
    {
        /// <summary>
        /// Type and Conn are the first two header ints, and Payload is the length-prefixed
        /// remainder.
        /// </summary>
        public int Type, Conn;
        public byte[] Payload;

        public string Text { get { return Encoding.UTF8.GetString(Payload); } }

        /// <summary>The two NUL-separated parts of a MESSAGE or DIRECTED_PRESENCE payload.</summary>
        public string[] Parts { get { return Text.Split(new[] { '\0' }, 2); } }
    }

    /// <summary>A reply on a WYSEB channel: a CommandT header and its data.</summary>
    public sealed class Reply
    {
        /// <summary>
        /// Filled in wire order, sequence number first, though Channel.Send takes the command id
        /// first.
        /// </summary>
        public int SeqNo, CommandId;
        public byte[] Data;

        public string Text { get { return Encoding.UTF8.GetString(Data); } }
    }

    /// <summary>The phone / chat-network side: connects to the stand-in's TalkPort.</summary>
    public sealed class Peer : IDisposable
    {
        public const int MESSAGE = 1, OPEN = 2, OPEN_KEY = 3, DATA = 4, CONNECT_PORT = 5, CLOSE = 6;
        /// <summary>
        /// Frame types the service sends. Only SVC_DATA is treated specially here; it is also
        /// buffered per connection.
        /// </summary>
        public const int SVC_DATA = 101, SVC_MESSAGE = 102, SVC_PRESENCE = 103, SVC_DIRECTED_PRESENCE = 104,
            SVC_DIRECTED_OFFLINE = 105, SVC_DISCONNECT = 106, SVC_LOGIN = 107, SVC_LOGOUT = 108;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly List<Frame> frames = new List<Frame>();
        /// <summary>
        /// Per connection, the SVC_DATA bytes not yet taken as replies. Any partial reply stays at
        /// the end until its remaining bytes arrive.
        /// </summary>
        readonly Dictionary<int, MemoryStream> channelBytes = new Dictionary<int, MemoryStream>();
        /// <summary>
        /// Counts opens, and Open turns it into a rotating connection id.
        /// </summary>
        int opened;

        /// <summary>
        /// Written by the reader thread when the link ends and read from test threads.
        /// </summary>
        volatile bool connected = true;

        public bool Connected { get { return connected; } }

        public Peer(int port)
        {
            client = new TcpClient("127.0.0.1", port);
            stream = client.GetStream();
            Thread reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// Runs until a read comes up short (end of stream) or throws (for example once Dispose
        /// closes the client), and then marks the peer disconnected.
        /// </summary>
        void Read()
        {
            try
            {
                byte[] header = new byte[12];
                while (ReadAll(header))
                {
                    Frame frame = new Frame { Type = BitConverter.ToInt32(header, 0), Conn = BitConverter.ToInt32(header, 4) };
                    frame.Payload = new byte[BitConverter.ToInt32(header, 8)];
                    if (!ReadAll(frame.Payload))
                        break;
                    lock (frames)
                    {
                        // Each SVC_DATA frame is kept both in the list, for Next and TakeBytes,
                        // and in the byte buffer, for TakeReply.
                        if (frame.Type == SVC_DATA)
                        {
                            if (!channelBytes.ContainsKey(frame.Conn))
                                channelBytes[frame.Conn] = new MemoryStream();
                            channelBytes[frame.Conn].Write(frame.Payload, 0, frame.Payload.Length);
                        }
                        frames.Add(frame);
                        // Wakes every waiter in Next and TakeReply, and each one re-checks its own
                        // match.
                        Monitor.PulseAll(frames);
                    }
                }
            }
            catch (Exception)
            {
            }
            connected = false;
        }

        /// <summary>Forgets the frames received so far.</summary>
        public void Clear()
        {
            lock (frames)
            {
                frames.Clear();
                channelBytes.Clear();
            }
        }

        bool ReadAll(byte[] buffer)
        {
            int done = 0, n;
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full. A return of 0 means end of stream, and the result is then false. An empty
            // buffer succeeds at once, which allows zero-length payloads.
            while (done < buffer.Length && (n = stream.Read(buffer, done, buffer.Length - done)) > 0)
                done += n;
            return done == buffer.Length;
        }

        /// <summary>Two int32 and the payload's length, then the payload: a peer frame and a CommandT alike.</summary>
        internal static byte[] Framed(int first, int second, byte[] payload)
        {
            // For example, Framed(1, 65, {1, 2, 3}) gives 15 bytes: 1, 65 and 3 as int32 values,
            // then the three bytes.
            byte[] frame = new byte[12 + payload.Length];
            BitConverter.GetBytes(first).CopyTo(frame, 0);
            BitConverter.GetBytes(second).CopyTo(frame, 4);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 8);
            payload.CopyTo(frame, 12);
            return frame;
        }

        public void Send(int type, int conn, byte[] payload)
        {
            byte[] frame = Framed(type, conn, payload);
            // Tests may send from several threads, and the lock keeps one frame's bytes from
            // interleaving with another's.
            lock (stream)
                stream.Write(frame, 0, frame.Length);
        }

        /// <summary>A chat message from a jid to the signed-in account.</summary>
        public void Message(string fromJid, string text)
        {
            Send(MESSAGE, 0, Encoding.UTF8.GetBytes(fromJid + "\0" + text));
        }

        /// <summary>Waits for the first frame that matches, takes it out and returns it; null on timeout.</summary>
        public Frame Next(Func<Frame, bool> match, int timeoutMs = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (frames)
            {
                while (true)
                {
                    // The first match in arrival order wins and is removed, so two waiters never
                    // get the same frame.
                    Frame found = frames.Find(f => match(f));
                    if (found != null)
                    {
                        frames.Remove(found);
                        return found;
                    }
                    TimeSpan left = end - DateTime.Now;
                    // Monitor.Wait returns false when the remaining time runs out without a pulse.
                    // After a pulse the loop searches again.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(frames, left))
                        return frames.Find(f => match(f));
                }
            }
        }

        public Frame Next(int type, int timeoutMs = 15000)
        {
            return Next(f => f.Type == type, timeoutMs);
        }

        /// <summary>Opens a virtual channel (WYSEB, VIDBST …), with the key JSON when a key is given.</summary>
        public Channel Open(string name, string key = null)
        {
            // The service has 64 connection slots: ids 2 to 39 go round (40 up are for the tests' own use).
            int conn = 2 + (Interlocked.Increment(ref opened) - 1) % 38;
            lock (frames)
            {
                // Drops frames and bytes left from an earlier channel with the same id, so its
                // replies cannot be taken as this one's.
                frames.RemoveAll(f => f.Conn == conn);
                channelBytes.Remove(conn);
            }
            if (key == null)
                Send(OPEN, conn, Encoding.UTF8.GetBytes(name));
            else
                Send(OPEN_KEY, conn, Encoding.UTF8.GetBytes("{\"vname\":\"" + name + "\",\"key\":\"" + key + "\"}"));
            return new Channel(this, conn);
        }

        /// <summary>Takes the next whole CommandT reply out of the bytes a channel received.</summary>
        internal Reply TakeReply(int conn, Func<Reply, bool> match, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (frames)
            {
                while (true)
                {
                    MemoryStream bytes;
                    if (channelBytes.TryGetValue(conn, out bytes))
                    {
                        byte[] all = bytes.ToArray();
                        int offset = 0;
                        List<Reply> replies = new List<Reply>();
                        // A reply is taken only when its 12-byte header and all of its data are
                        // present; the loop stops at the first partial reply.
                        while (all.Length - offset >= 12 && all.Length - offset - 12 >= BitConverter.ToInt32(all, offset + 8))
                        {
                            Reply reply = new Reply { SeqNo = BitConverter.ToInt32(all, offset), CommandId = BitConverter.ToInt32(all, offset + 4) };
                            reply.Data = new byte[BitConverter.ToInt32(all, offset + 8)];
                            Array.Copy(all, offset + 12, reply.Data, 0, reply.Data.Length);
                            replies.Add(reply);
                            offset += 12 + reply.Data.Length;
                        }
                        Reply found = replies.Find(r => match(r));
                        if (found != null)
                        {
                            replies.Remove(found);
                            // Rebuilds the buffer from the unmatched replies in their order,
                            // followed by the partial tail. For example, with replies A and B and
                            // half of C buffered, taking B leaves A and the half of C.
                            MemoryStream rest = new MemoryStream();
                            foreach (Reply r in replies)
                            {
                                byte[] framed = Framed(r.SeqNo, r.CommandId, r.Data);
                                rest.Write(framed, 0, framed.Length);
                            }
                            rest.Write(all, offset, all.Length - offset);
                            channelBytes[conn] = rest;
                            return found;
                        }
                    }
                    TimeSpan left = end - DateTime.Now;
                    // Woken by any new frame, and then the whole buffer is parsed again.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(frames, left))
                        return null;
                }
            }
        }

        public void Dispose()
        {
            // Closing the client ends the reader's blocked read. The reader then catches the
            // failure and clears Connected.
            client.Close();
        }
    }

    /// <summary>A virtual channel as the phone sees it: CommandT frames out, replies in.</summary>
    public sealed class Channel
    {
        public readonly Peer Peer;
        public readonly int Conn;

        public Channel(Peer peer, int conn)
        {
            Peer = peer;
            Conn = conn;
        }

        /// <summary>Sends a CommandT (seqNo, commandId, data) on this channel.</summary>
        public void Send(int commandId, int seqNo, byte[] data)
        {
            // The CommandT goes inside a DATA peer frame addressed to this channel's connection.
            Peer.Send(Peer.DATA, Conn, Peer.Framed(seqNo, commandId, data));
        }

        public void Send(int commandId, int seqNo, string json)
        {
            Send(commandId, seqNo, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>The next reply with this command id (and sequence number, when given); null on timeout.</summary>
        public Reply Receive(int commandId, int seqNo = -1, int timeoutMs = 15000)
        {
            // A negative seqNo matches any sequence number, as used for replies the service sends
            // unprompted.
            return Peer.TakeReply(Conn, r => r.CommandId == commandId && (seqNo < 0 || r.SeqNo == seqNo), timeoutMs);
        }

        /// <summary>Raw bytes of this channel (VIDBST and proxied connections), as they came.</summary>
        public byte[] TakeBytes(int atLeast, int timeoutMs = 15000)
        {
            // Collects SVC_DATA payloads until at least atLeast bytes have arrived or the deadline
            // passes, so the result can be longer or shorter than atLeast.
            MemoryStream all = new MemoryStream();
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (all.Length < atLeast)
            {
                // Max(1, …) keeps the remaining wait positive once the deadline is close.
                Frame frame = Peer.Next(f => f.Type == Peer.SVC_DATA && f.Conn == Conn, (int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
                if (frame == null)
                    break;
                all.Write(frame.Payload, 0, frame.Payload.Length);
            }
            return all.ToArray();
        }

        public void Close()
        {
            // CLOSE has an empty payload and needs only the connection id.
            Peer.Send(Peer.CLOSE, Conn, new byte[0]);
        }
    }
}
