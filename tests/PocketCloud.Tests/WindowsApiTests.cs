/*
 * Sends WYSEB commands that reach the Win32 and network-interface libraries loaded by the service.
 * Tests check the replies and Win32Calls.log in the service folder, where each call is written
 * with "logged, not done". Each test opens a WYSEB channel and waits for INIT before sending.
 * Window data comes from Win32Windows.txt, which the test writes first. The last test creates an
 * IconHelper in the test process and calls it directly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using LitJson;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>
    /// Icons, windows, power commands and the capabilities, on the stand-ins of the Windows
    /// DLLs (libWin32.so, libServerNetworkInterface.so); the XP icon path of IconHelper in process.
    /// </summary>
    [Collection("Service")]
    public class WindowsApiTests
    {
        /// <summary>
        /// WYSEB command ids. Replies come back with the same id and sequence number, except
        /// FILELIST, which is answered as BASELIST.
        /// </summary>
        const int INIT = 4096, BASELIST = 16, FILELIST = 57, ADVICON = 63, ACTIVEWINDOWS = 21, SHOWWINDOW = 22,
            CAPABILITIES = 33, LOGOFF = 35, SHUTDOWN = 36, RESTART = 37;
        readonly ServiceFixture svc;

        public WindowsApiTests(ServiceFixture svc)
        {
            this.svc = svc;
            svc.SignIn();
        }

        Channel Open()
        {
            Channel channel = svc.Peer.Open("WYSEB");
            Assert.NotNull(channel.Receive(INIT));
            return channel;
        }

        string Log()
        {
            string path = Path.Combine(svc.Dir, "Win32Calls.log");
            // A missing log reads as empty, so a length taken before any call is 0.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static Bitmap Image(byte[] data)
        {
            // Each image must start with the PNG signature before it is decoded.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, data.Take(4).ToArray());
            return new Bitmap(new MemoryStream(data));
        }

        // GETADVICONDATA: the index answered and the image (int32 index, int32 length, bytes)
        static Bitmap Icon(Channel channel, int seqNo, int index, out int answered)
        {
            // Reply layout: Int32 index answered, Int32 image length, then that many PNG bytes, so
            // the image starts at byte 8.
            channel.Send(ADVICON, seqNo, "{\"iconIndex\":" + index + ",\"width\":64,\"height\":64}");
            byte[] data = channel.Receive(ADVICON, seqNo, 30000).Data;
            answered = BitConverter.ToInt32(data, 0);
            return Image(data.Skip(8).Take(BitConverter.ToInt32(data, 4)).ToArray());
        }

        [Fact]
        public void AFolderListingGivesIconIndexesAndTheIconsComeAsThumbnailPlainIconOrDefault()
        {
            string folder = svc.NewFolder("icons");
            using (Bitmap photo = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(photo))
                {
                    g.Clear(Color.Red);
                    // Left half red, right half blue, so in a 64x64 thumbnail x=8 falls in the red
                    // half and x=56 in the blue.
                    g.FillRectangle(Brushes.Blue, 150, 0, 150, 200);
                }
                photo.Save(Path.Combine(folder, "photo.png"), ImageFormat.Png);
            }
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "a text file");
            svc.ConfigureFolders(folder);
            Channel channel = Open();

            // fileType 4 asks for a listing of the folder. Entry 0 of the reply is skipped; FN and
            // II give each file's name and icon index.
            channel.Send(FILELIST, 1, "{\"fileType\":4,\"fileName\":\"" + folder.Replace("\\", "\\\\") + "\"}");
            JsonData list = JsonMapper.ToObject(channel.Receive(BASELIST, 1).Text);
            int photoIndex = 0, textIndex = 0;
            for (int i = 1; i < list.Count; i++)
                if ((string)list[i]["FN"] == "photo.png")
                    photoIndex = (int)list[i]["II"];
                else if ((string)list[i]["FN"] == "notes.txt")
                    textIndex = (int)list[i]["II"];
            Assert.True(photoIndex > 0 && textIndex > 0 && photoIndex != textIndex);

            int answered;
            using (Bitmap thumbnail = Icon(channel, 2, photoIndex, out answered))
            {
                Assert.Equal(photoIndex, answered);
                Assert.Equal(Color.Red.ToArgb(), thumbnail.GetPixel(8, 32).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), thumbnail.GetPixel(56, 32).ToArgb());
            }
            using (Bitmap icon = Icon(channel, 3, textIndex, out answered))
            {
                Assert.Equal(textIndex, answered);
                Assert.Equal(0, icon.GetPixel(1, 1).A); // an icon keeps its transparency (PNG)
            }
            // XOR of the two real indexes with a fixed mask gives an index meant to be unknown.
            // The reply must then name a third index, the default icon's.
            int unknown = photoIndex ^ textIndex ^ 0x5a5a5a;
            using (Bitmap icon = Icon(channel, 4, unknown, out answered))
                Assert.True(answered != unknown && answered != photoIndex && answered != textIndex); // the default icon
        }

        [Fact]
        public void TheWindowListLeavesOutHiddenAndUntitledWindowsAndShowWindowAnswersTheRectangle()
        {
            // Handle comes first and title last. The four numbers before the title are the
            // rectangle SHOWWINDOW returns. Only 0x2020 and 0x5050 may be listed: 0x3030 has 0 in
            // its second field and 0x4040 has no title. The 0x2020 line uses this test process's
            // id.
            File.WriteAllText(Path.Combine(svc.Dir, "Win32Windows.txt"),
                "0x1010 1 0 0 0 1280 800 Program Manager\n"
                + "0x2020 1 " + System.Diagnostics.Process.GetCurrentProcess().Id + " 120 80 1020 700 Documents - Explorer\n"
                + "0x3030 0 1 0 0 200 100 Hidden helper\n"
                + "0x4040 1 1 5 5 10 10 \n"
                + "0x5050 1 1 300 160 1100 760 notes.txt - Notepad\n");
            Channel channel = Open();

            channel.Send(ACTIVEWINDOWS, 1, new byte[0]);
            JsonData windows = JsonMapper.ToObject(channel.Receive(ACTIVEWINDOWS, 1).Text);
            Assert.Equal(2, windows.Count);
            Assert.Equal(0x2020, (int)windows[0]["WI"]);
            Assert.Equal("Documents - Explorer", (string)windows[0]["WT"]);
            Assert.Equal(0x5050, (int)windows[1]["WI"]);
            Assert.Equal("notes.txt - Notepad", (string)windows[1]["WT"]);

            channel.Send(SHOWWINDOW, 2, BitConverter.GetBytes(0x5050));
            byte[] rect = channel.Receive(SHOWWINDOW, 2).Data;
            // The rectangle comes back as four Int32 values, matching the numbers on the 0x5050
            // line.
            Assert.Equal(new[] { 300, 160, 1100, 760 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(rect, i * 4)).ToArray());
            string log = Log();
            Assert.Contains("ShowWindow(0x5050, 9 SW_RESTORE): logged, not done", log);
            Assert.Contains("SetForegroundWindow(0x5050): logged, not done", log);
            Assert.Contains("SetActiveWindow(0x5050): logged, not done", log);
        }

        [Fact]
        public void ShutdownIsAllowedAndShutdownRestartLogoffAreLoggedWithTheChannelStillOpen()
        {
            Channel channel = Open();
            channel.Send(CAPABILITIES, 1, new byte[0]);
            Assert.Equal(new byte[] { 1, 1, 1 }, channel.Receive(CAPABILITIES, 1).Data); // reboot, shutdown, logoff allowed

            // Only log lines written after this point are examined.
            int before = Log().Length;
            channel.Send(SHUTDOWN, 2, new byte[0]);
            channel.Send(RESTART, 3, new byte[0]);
            channel.Send(LOGOFF, 4, new byte[0]);
            // The three power commands get no reply, so this CAPABILITIES reply shows they were
            // handled and the channel still answers.
            channel.Send(CAPABILITIES, 5, new byte[0]);
            Assert.NotNull(channel.Receive(CAPABILITIES, 5));
            // Matching lines keep their log order, so the flags must appear as shutdown, reboot,
            // logoff, the order they were sent.
            string[] lines = Log().Substring(before).Split('\n').Where(l => l.Contains("ExitWindowsEx")).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Contains("ExitWindowsEx(0x1 EWX_SHUTDOWN, reason 0x0): logged, not done", lines[0]);
            Assert.Contains("ExitWindowsEx(0x2 EWX_REBOOT, reason 0x0): logged, not done", lines[1]);
            Assert.Contains("ExitWindowsEx(0x0 EWX_LOGOFF, reason 0x0): logged, not done", lines[2]);
        }

        [Fact]
        public void TheXpIconPathGivesTheShellIconOfAFileAndOfAFolder()
        {
            string folder = svc.NewFolder("xp");
            string file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "text");
            PocketCloudAgent.IconHelper helper = new PocketCloudAgent.IconHelper();
            // The file's index must differ from the folder's, while a path that does not exist
            // gets the same index as the text file.
            int fileIndex = helper.GetFileIconIndexFromWinXP(file);
            int folderIndex = helper.GetFileIconIndexFromWinXP(folder);
            int missing = helper.GetFileIconIndexFromWinXP(Path.Combine(folder, "missing"));
            Assert.NotEqual(fileIndex, folderIndex);
            Assert.Equal(fileIndex, missing); // the icon follows the name: the file need not exist

            byte[] data;
            Assert.Equal(folderIndex, helper.GetIconData(folderIndex, 32, 32, out data));
            using (Bitmap icon = Image(data))
                Assert.Equal(new Size(32, 32), icon.Size);
            // A PNG ends with the 12-byte IEND chunk (length, type, CRC), so its type must start 8
            // bytes before the end.
            Assert.Equal("IEND", Encoding.ASCII.GetString(data, data.Length - 8, 4)); // no bytes after the PNG's end
            helper.Dispose();
        }
    }
}
