/*
 * Each test gets a signed-in service, a new folder set as the phone's only folder, and a 10-second
 * 160x120 H.264/AAC clip made by ffmpeg. StartBoost opens a WYSEB channel, waits for INIT and
 * sends STARTVIDEOBOOST with a file path. The JSON reply holds a status and a url of the form
 * streamId/playlist.m3u8. Get fetches such paths over a VIDBST channel: it frames an HTTP request
 * in 12-byte headers and reassembles the response frames for one socket id. Transcoders looks
 * through /proc to show that stopping the boost ends the ffmpeg processes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LitJson;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>
    /// Video boost on the WYSEB channel, the VIDBST channel (it proxies the phone's HTTP to the web
    /// server) and the web server (a segment request seeks), with a 10-second video made by ffmpeg.
    /// </summary>
    [Collection("Service")]
    public class VideoTests
    {
        /// <summary>
        /// Frame ids and status values on the WYSEB channel; NOT_A_VIDEO is the status returned for
        /// a file the boost rejects.
        /// </summary>
        const int INIT = 4096, STARTVIDEOBOOST = 40, STOPVIDEOBOOST = 41, ECHO = 65, NOT_A_VIDEO = 2;
        /// <summary>
        /// Control ids for the 12-byte header on the VIDBST channel.
        /// </summary>
        const int VB_OPEN = 1, VB_CLOSE = 2, VB_DATA = 3;
        readonly ServiceFixture svc;
        readonly string folder, video;
        /// <summary>
        /// Static and incremented with Interlocked, so each Get in the run uses a new socket id,
        /// starting at 11.
        /// </summary>
        static int nextSocket = 10;

        public VideoTests(ServiceFixture svc)
        {
            this.svc = svc;
            svc.SignIn();
            folder = svc.NewFolder("video");
            svc.ConfigureFolders(folder);
            video = Path.Combine(folder, "clip.mp4");
            // -shortest trims the sine audio to the video length. ffmpeg must exit with 0 before
            // any test uses the clip.
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i testsrc=size=160x120:rate=25:duration=10 "
                + "-f lavfi -i sine=duration=10 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -shortest \"" + video + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
        }

        // CLIENT_STARTVIDEOBOOST on a new WYSEB channel; returns the reply's JSON {url, status}
        JsonData StartBoost(out Channel wyseb, string path)
        {
            wyseb = svc.Peer.Open("WYSEB");
            Assert.NotNull(wyseb.Receive(INIT));
            // Sequence number 7 pairs the reply with this request, and the path is encoded with
            // the platform default encoding. The reply may take up to 30 seconds.
            wyseb.Send(STARTVIDEOBOOST, 7, Encoding.Default.GetBytes(path));
            return JsonMapper.ToObject(wyseb.Receive(STARTVIDEOBOOST, 7, 30000).Text);
        }

        // One HTTP GET through a VIDBST channel: VideoBoostHeader (controlId, socketId, dataLength) frames
        static string Get(Channel vidbst, string path, out byte[] body)
        {
            // VB_OPEN with length 0 opens the socket; one VB_DATA frame then carries the whole
            // request after its header.
            int socket = Interlocked.Increment(ref nextSocket);
            byte[] request = Encoding.ASCII.GetBytes("GET /" + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
            vidbst.Peer.Send(Peer.DATA, vidbst.Conn, Header(VB_OPEN, socket, 0));
            vidbst.Peer.Send(Peer.DATA, vidbst.Conn, Header(VB_DATA, socket, request.Length).Concat(request).ToArray());

            MemoryStream response = new MemoryStream();
            Frame frame;
            // Takes only SVC_DATA frames on this channel whose bytes 4 to 7 equal the socket id.
            // Each frame must be VB_DATA, and a length of 0 in bytes 8 to 11 means the server
            // closed. Otherwise that many bytes from offset 12 are appended. Thirty seconds
            // without a matching frame also ends the loop.
            while ((frame = vidbst.Peer.Next(f => f.Type == Peer.SVC_DATA && f.Conn == vidbst.Conn && BitConverter.ToInt32(f.Payload, 4) == socket, 30000)) != null)
            {
                Assert.Equal(VB_DATA, BitConverter.ToInt32(frame.Payload, 0));
                if (BitConverter.ToInt32(frame.Payload, 8) == 0)
                    break; // the web server closed the connection
                response.Write(frame.Payload, 12, BitConverter.ToInt32(frame.Payload, 8));
            }
            vidbst.Peer.Send(Peer.DATA, vidbst.Conn, Header(VB_CLOSE, socket, 0));

            byte[] all = response.ToArray();
            string text = Encoding.ASCII.GetString(all);
            // The head ends at the first blank line. Content-Length must equal the body bytes
            // received, e.g. "Content-Length: 42" with 42 bytes; Substring(15) skips
            // "Content-Length:".
            int end = text.IndexOf("\r\n\r\n");
            Assert.True(end > 0, "no HTTP response");
            body = all.Skip(end + 4).ToArray();
            string head = text.Substring(0, end);
            int length = int.Parse(head.Split('\n').First(l => l.StartsWith("Content-Length:")).Substring(15).Trim());
            Assert.Equal(length, body.Length);
            return head;
        }

        static byte[] Header(int controlId, int socket, int length)
        {
            // Three Int32 values in BitConverter order (controlId, socket, length), 12 bytes in
            // all.
            return BitConverter.GetBytes(controlId).Concat(BitConverter.GetBytes(socket)).Concat(BitConverter.GetBytes(length)).ToArray();
        }

        static string WebRoot(string path)
        {
            // The web server's root under the temp path; each stream has a folder named by its
            // stream id.
            return Path.Combine(Path.GetTempPath(), "TalnerelPocketCloud", path);
        }

        // ffmpeg processes that work in this stream's folder
        static int Transcoders(string streamId)
        {
            int count = 0;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // cmdline separates arguments with null characters, so they are replaced
                    // before matching the web root path. Processes that exit mid-read throw and
                    // are skipped.
                    string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                    if (cmdline.Contains("ffmpeg") && cmdline.Contains(WebRoot(streamId)))
                        count++;
                }
                catch (Exception)
                {
                }
            }
            return count;
        }

        [Fact]
        public void VideoBoostAnswersThePlaylistAndStopEndsFfmpeg()
        {
            Channel wyseb;
            JsonData reply = StartBoost(out wyseb, video);
            Assert.Equal(0, (int)reply["status"]);
            // url[0] is the stream id and url[1] the playlist name.
            string[] url = ((string)reply["url"]).Split('/');
            Assert.Equal("playlist.m3u8", url[1]);
            string playlist = File.ReadAllText(WebRoot(Path.Combine(url[0], url[1])));
            // The playlist is complete when the reply arrives: it ends with file99.ts at 0.100 s
            // and ENDLIST.
            Assert.Contains("#EXTINF:0.100,\nfile99.ts\n#EXT-X-ENDLIST", playlist);

            wyseb.Send(STOPVIDEOBOOST, 8, new byte[0]);
            // With commands handled in turn, the ECHO reply on sequence 9 proves the stop is
            // finished before the checks below.
            wyseb.Send(ECHO, 9, new byte[] { 1 }); // answered once the stop is done: commands run in turn
            Assert.NotNull(wyseb.Receive(ECHO, 9));
            Assert.Equal(0, Transcoders(url[0])); // ffmpeg would still be at work on its own (10 s of video)
            Assert.False(Directory.Exists(WebRoot(url[0])));
            wyseb.Close();
        }

        [Fact]
        public void VidbstGetsThePlaylistAndSegmentFiftyStartsAtFiveSeconds()
        {
            Channel wyseb;
            string url = (string)StartBoost(out wyseb, video)["url"];
            Channel vidbst = svc.Peer.Open("VIDBST");
            byte[] body;

            Assert.StartsWith("HTTP/1.1 200 OK", Get(vidbst, url, out body));
            Assert.StartsWith("#EXTM3U", Encoding.ASCII.GetString(body));

            // Segment 50 is made on request by seeking: at 0.1 s per segment, 50 × 0.1 = 5.0 s, so
            // ffprobe's start_time must fall between 4.9 and 5.3.
            string head = Get(vidbst, url.Split('/')[0] + "/file50.ts", out body);
            Assert.StartsWith("HTTP/1.1 200 OK", head);
            Assert.Contains("Content-Type: video/mp2t", head);
            Assert.Equal(0x47, body[0]); // MPEG-TS sync byte
            string segment = Path.Combine(folder, "file50.ts");
            File.WriteAllBytes(segment, body);
            Process probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=start_time -of csv=p=0 \"" + segment + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // InvariantCulture makes the decimal point parse the same in any locale.
            double start = double.Parse(probe.StandardOutput.ReadToEnd().Trim(), CultureInfo.InvariantCulture);
            Assert.InRange(start, 4.9, 5.3);

            wyseb.Send(STOPVIDEOBOOST, 8, new byte[0]);
            vidbst.Close();
            wyseb.Close();
        }

        [Fact]
        public void WebServerServesTheWebRootOnlyAndUnknownSegmentsAre404()
        {
            string name = "icon-" + Guid.NewGuid().ToString("N") + ".png";
            // The four bytes are the start of the PNG signature, and the .png suffix must give the
            // image/png content type.
            File.WriteAllBytes(WebRoot(name), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
            Channel vidbst = svc.Peer.Open("VIDBST");
            byte[] body;

            string head = Get(vidbst, name, out body);
            Assert.Contains("Content-Type: image/png", head);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, body);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), name), "outside the web root");
            // "..%2F" is an encoded "../", and a file of the same name one folder up must not be
            // served, so the answer is 404. A segment of a stream that does not exist also gets
            // 404.
            Assert.StartsWith("HTTP/1.1 404", Get(vidbst, "..%2F" + name, out body));
            Assert.StartsWith("HTTP/1.1 404", Get(vidbst, "nostream/file3.ts", out body));
            vidbst.Close();
            File.Delete(WebRoot(name));
            File.Delete(Path.Combine(Path.GetTempPath(), name));
        }

        [Fact]
        public void NonVideoFileGetsTheErrorStatus()
        {
            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "not a video");
            Channel wyseb;
            JsonData reply = StartBoost(out wyseb, text);
            Assert.Equal(NOT_A_VIDEO, (int)reply["status"]);
            // A rejected file gets an empty url along with the error status.
            Assert.Equal("", (string)reply["url"]);
            wyseb.Close();
        }
    }
}
