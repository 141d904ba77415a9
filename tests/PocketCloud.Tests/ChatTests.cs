/*
 * Drives a running service through the shared ServiceFixture and its Peer, which exchanges frames
 * with the service. The first test signs in, shares a folder and sends JSON commands as chat
 * messages from the account's phone. It checks the listing reply and an icon that arrives as a
 * loopback URL, not inline, and checks that a stranger's command gets no answer. The second test
 * asks for a program port, connects as that program, and checks that chat is relayed both ways as
 * length-prefixed XML until the program disconnects.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LitJson;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>Commands in chat messages, and the user-session program's channel.</summary>
    [Collection("Service")]
    public class ChatTests
    {
        /// <summary>
        /// Chat address of the signed-in account's phone; commands from any other address get no
        /// answer.
        /// </summary>
        const string Phone = ServiceFixture.Account + "/phone";
        /// <summary>
        /// Command ids used both in control calls and as chat cmdId values.
        /// </summary>
        const int VCCONNECT = 5, FS_SAVEFOLDERDETAILS = 9, CLIENT_FILEEXPLORE = 16, CLIENT_GETICON = 17, CLIENT_ADV_FILEEXPLORE = 57;
        readonly ServiceFixture svc;

        public ChatTests(ServiceFixture svc)
        {
            this.svc = svc;
        }

        /// <summary>
        /// The index lets a reply be matched to its request, cmdId selects the command, and data
        /// carries its argument as a JSON string.
        /// </summary>
        static string Command(string index, int cmdId, string data)
        {
            return JsonMapper.ToJson(new JsonData { ["index"] = index, ["cmdId"] = cmdId, ["data"] = data });
        }

        /// <summary>The next chat message the service sends to the phone, as JSON; null if none comes.</summary>
        JsonData Answer(string index, int timeoutMs = 15000)
        {
            // Only message frames to Phone whose JSON contains this index match, so replies to
            // earlier commands are skipped.
            Frame frame = svc.Peer.Next(f => f.Type == Peer.SVC_MESSAGE && f.Parts[0] == Phone
                && f.Parts[1].Contains("\"index\":\"" + index + "\""), timeoutMs);
            return frame == null ? null : JsonMapper.ToObject(frame.Parts[1]);
        }

        [Fact]
        public void ChatCommandOfTheAccountIsAnsweredByChatAndBinaryRepliesByUrl()
        {
            svc.SignIn();
            string folder = svc.NewFolder("chat");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello");
            JsonData record = new JsonData { ["enable"] = 1, ["folderpath"] = folder, ["id"] = "Normal" };
            // A result of 0 means the folder record was saved. Clear drops the frames received so
            // far, so Answer sees only new ones.
            Assert.Equal(0, svc.Result(svc.Control(FS_SAVEFOLDERDETAILS, "folderconfig", "[" + JsonMapper.ToJson(record) + "]")));
            svc.Peer.Clear();

            string listing = JsonMapper.ToJson(new JsonData { ["fileName"] = folder, ["fileType"] = 4 });
            svc.Peer.Message(Phone, Command("7", CLIENT_ADV_FILEEXPLORE, listing));
            JsonData reply = Answer("7");
            Assert.Equal(CLIENT_ADV_FILEEXPLORE, (int)reply["cmdId"]);
            // data is itself JSON: node 0 holds the status ST, here 0, and the entries follow, so
            // the folder's single file is node 1.
            JsonData nodes = JsonMapper.ToObject((string)reply["data"]);
            Assert.Equal(0, (int)nodes[0]["ST"]);
            Assert.Equal(2, nodes.Count);
            Assert.Equal("notes.txt", (string)nodes[1]["FN"]);

            svc.Peer.Message(Phone, Command("8", CLIENT_GETICON, "{\"II\":" + (int)nodes[1]["II"] + "}"));
            reply = Answer("8");
            // Binary replies leave data empty and give a URL on the loopback web server instead.
            Assert.Equal("", (string)reply["data"]);
            Uri url = new Uri((string)reply["url"]);
            Assert.Equal("127.0.0.1", url.Host);
            // The icon is read directly from the service's temp folder, using the file name from
            // the URL.
            byte[] icon = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "TalnerelPocketCloud", "xmpp", Path.GetFileName(url.AbsolutePath)));
            // The file starts with the icon index as an int, then the count of bytes that follow,
            // so that count equals the total length minus 8.
            Assert.Equal((int)nodes[1]["II"], BitConverter.ToInt32(icon, 0));
            Assert.True(icon.Length > 8);
            Assert.Equal(icon.Length - 8, BitConverter.ToInt32(icon, 4));

            svc.Peer.Message("eve@example.org/phone", Command("9", CLIENT_FILEEXPLORE, ""));
            // No message at all within 3 seconds shows that the stranger's command was dropped.
            Assert.Null(svc.Peer.Next(f => f.Type == Peer.SVC_MESSAGE, 3000));
        }

        static byte[] ReadAll(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            // One Read may return fewer bytes than asked, so this loops; a return of 0 before
            // length is reached throws.
            for (int n = 0, read; n < length; n += read)
                if ((read = stream.Read(buffer, n, length - n)) <= 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        [Fact]
        public void ProgramOfVcConnectGetsTheChatUntilItLeaves()
        {
            svc.SignIn();
            // VCCONNECT answers with the port the program must connect to.
            int port = svc.Result(svc.Control(VCCONNECT));
            using (TcpClient program = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = program.GetStream();
                stream.ReadTimeout = 15000;
                // The service switches the chat to the program just after it accepted it
                for (int i = 0; i < 20 && !stream.DataAvailable; i++)
                {
                    svc.Peer.Message(Phone, "hello " + i);
                    for (int wait = 0; wait < 10 && !stream.DataAvailable; wait++)
                        Thread.Sleep(100);
                }
                // Each relayed message is a 4-byte length in BitConverter's byte order, followed
                // by that many bytes of UTF-8 XML.
                byte[] xml = ReadAll(stream, BitConverter.ToInt32(ReadAll(stream, 4), 0));
                XElement message = XDocument.Parse(Encoding.UTF8.GetString(xml)).Root;
                Assert.Equal("AppServiceCommandFormat", message.Name.LocalName);
                Assert.Equal(Phone, message.Element("addr").Value);
                Assert.StartsWith("hello ", message.Element("data").Value);

                svc.Peer.Clear();
                byte[] answer = Encoding.UTF8.GetBytes(new XElement("AppServiceCommandFormat",
                    new XElement("addr", Phone), new XElement("data", "hello from the desktop")).ToString());
                stream.Write(BitConverter.GetBytes(answer.Length), 0, 4);
                stream.Write(answer, 0, answer.Length);
                // The service forwards the reply as one message whose text is the address, a NUL,
                // then the data.
                Assert.Equal(Phone + "\0hello from the desktop", svc.Peer.Next(Peer.SVC_MESSAGE).Text);
            }

            // Once the program has left, the service answers the chat again
            JsonData reply = null;
            // Sends up to five commands, waiting 3 seconds for each, until the service answers
            // chat itself again after the program's socket closed.
            for (int i = 10; i < 15 && reply == null; i++)
            {
                svc.Peer.Message(Phone, Command(i.ToString(), CLIENT_FILEEXPLORE, ""));
                reply = Answer(i.ToString(), 3000);
            }
            Assert.Equal(CLIENT_FILEEXPLORE, (int)reply["cmdId"]);
        }
    }
}
