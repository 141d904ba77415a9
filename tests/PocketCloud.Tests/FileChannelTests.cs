/*
 * Drives the service's WYSEB file channel end to end over the peer link, checking both the replies
 * and the disk. xUnit builds a new instance for each test, so each test signs in, gets two fresh
 * folders and makes them the only configured ones. Each test then opens a channel, which must
 * first deliver its INIT reply. It sends CommandT requests and matches each reply by command id
 * and sequence number. Request builders escape paths into JSON (Q) or pack a type and a UTF-8 path
 * (PathRequest). Requests for paths outside the two folders must come back with ACCESS_DENIED or
 * an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LitJson;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>The phone's file channel WYSEB, CommandT frames through the peer.</summary>
    [Collection("Service")]
    public class FileChannelTests
    {
        /// <summary>
        /// Command ids for the channel's CommandT frames, plus two values found inside replies:
        /// MOREDATA is the FT of a continuation node in a listing, and ACCESS_DENIED is the status
        /// the service gives for a path outside the configured folders.
        /// </summary>
        const int INIT = 4096, CAPABILITIES = 33, BASELIST = 16, FILELIST = 57, SEARCH = 25, SEARCH2 = 60, FILEINFO = 62,
            RAWINFO = 39, RAWDATA = 43, CANCEL = 64, UPLOADINIT = 48, UPLOAD = 49, UPLOADDONE = 50, MOVE = 51, DELETE = 52,
            RENAME = 53, COPY = 54, MKDIR = 55, HTTPGET = 56, HTTPPOST = 47, PROGRESS = 72, SHARE = 69, PRINTERS = 44, TSPOLICY = 46,
            ECHO = 65, ALLPROGRAMS = 23, LAUNCH = 24, MRU = 38, MOREDATA = 1, ACCESS_DENIED = -101;
        readonly ServiceFixture svc;
        readonly string one, two;

        /// <summary>
        /// The order matters: the fixture must be signed in before folders are made and configured,
        /// and BaseFoldersAreTheConfiguredOnes relies on exactly one and two being configured.
        /// </summary>
        public FileChannelTests(ServiceFixture svc)
        {
            this.svc = svc;
            svc.SignIn();
            one = svc.NewFolder("one");
            two = svc.NewFolder("two");
            svc.ConfigureFolders(one, two);
        }

        /// <summary>
        /// A null key opens an ordinary channel, while a key returned by SHARE opens a restricted
        /// one. Taking the INIT reply here means every test starts only after the service has
        /// accepted the channel.
        /// </summary>
        Channel Open(string key = null)
        {
            Channel channel = svc.Peer.Open("WYSEB", key);
            Reply init = channel.Receive(INIT);
            Assert.Equal(new byte[] { 2, 0, 5, 0, 13, 0 }, init.Data); // VersionT 2.5.13
            return channel;
        }

        /// <summary>
        /// The reply is matched on the same command id and sequence number as the request. Receive
        /// waits up to its default 15 s.
        /// </summary>
        static JsonData Ask(Channel channel, int commandId, int seqNo, string json)
        {
            channel.Send(commandId, seqNo, json);
            return JsonMapper.ToObject(channel.Receive(commandId, seqNo).Text);
        }

        // An advanced listing (GETFILEFOLDERLIST); every listing answers under GETBASEFOLDERLIST.
        static JsonData List(Channel channel, int seqNo, string json)
        {
            channel.Send(FILELIST, seqNo, json);
            return JsonMapper.ToObject(channel.Receive(BASELIST, seqNo).Text);
        }

        // The nodes of a listing (after the header object): FN of each.
        static List<string> Names(JsonData list)
        {
            List<string> names = new List<string>();
            // Node 0 is the header object, holding fields such as TE (total entries), OS (offset)
            // and ST (status), so the names start at index 1.
            for (int i = 1; i < list.Count; i++)
                names.Add((string)list[i]["FN"]);
            return names;
        }

        static string Q(string s)
        {
            // Backslashes are doubled before quotes are escaped, because the reverse order would
            // double the backslash just added for a quote. For example, C:\a"b becomes "C:\\a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static byte[] PathRequest(int fileType, string path)
        {
            // The layout is int32 file type, int32 byte length, then the UTF-8 bytes, with
            // BitConverter's machine byte order. For example, (4, "C:\") gives the ints 4 and 3
            // followed by 3 bytes.
            byte[] name = Encoding.UTF8.GetBytes(path);
            return BitConverter.GetBytes(fileType).Concat(BitConverter.GetBytes(name.Length)).Concat(name).ToArray();
        }

        static string Md5(byte[] data)
        {
            // Gives lowercase hex, 32 characters, which is the form the md5Hash fields are
            // compared against.
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        static bool Eventually(Func<bool> condition)
        {
            // Polls every 100 ms for up to 10 s and returns true at the first success, so a slow
            // side effect such as a launched program writing a file does not fail the test.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        // A shortcut with only a RELATIVE_PATH (MS-SHLLINK header, StringData in UTF-16).
        static void WriteShortcut(string path, string relative)
        {
            // A 76-byte header (0x4C, the value also written into its first four bytes), the class
            // GUID at offset 4 and the link flags at offset 20. These are followed by the relative
            // path as a UTF-16 character count and its characters.
            byte[] link = new byte[76];
            BitConverter.GetBytes(0x4C).CopyTo(link, 0);
            new Guid("00021401-0000-0000-C000-000000000046").ToByteArray().CopyTo(link, 4);
            BitConverter.GetBytes(0x8 | 0x80).CopyTo(link, 20);
            File.WriteAllBytes(path, link.Concat(BitConverter.GetBytes((short)relative.Length)).Concat(Encoding.Unicode.GetBytes(relative)).ToArray());
        }

        [Fact]
        public void CapabilitiesAnswer()
        {
            Channel channel = Open();
            channel.Send(CAPABILITIES, 1, new byte[0]);
            Reply reply = channel.Receive(CAPABILITIES, 1);
            // The capabilities reply is exactly three bytes, and only the third one is checked.
            Assert.Equal(3, reply.Data.Length);
            Assert.Equal(1, reply.Data[2]); // logoff allowed
        }

        [Fact]
        public void BaseFoldersAreTheConfiguredOnes()
        {
            Channel channel = Open();
            channel.Send(BASELIST, 1, new byte[0]);
            JsonData list = JsonMapper.ToObject(channel.Receive(BASELIST, 1).Text);
            // TE counts the two configured folders, and each base folder node carries FT 3, the
            // same type the advanced listing gives directories.
            Assert.Equal(2, (int)list[0]["TE"]);
            Assert.Equal(new[] { one, two }, new[] { (string)list[1]["TG"], (string)list[2]["TG"] });
            Assert.Equal(3, (int)list[1]["FT"]);
        }

        [Fact]
        public void FolderOf25SortsByNameAndDateAndPagesByOffset()
        {
            for (int i = 1; i <= 25; i++)
            {
                string file = Path.Combine(one, "file" + i.ToString("00") + ".txt");
                File.WriteAllText(file, "x");
                // File i is stamped 100 - i minutes after the base time, so file01 is the newest
                // and file25 the oldest.
                File.SetLastWriteTime(file, new DateTime(2020, 1, 1).AddMinutes(100 - i)); // file25 is the oldest
            }
            Channel channel = Open();
            Func<string, string, int, string> request = (orderBy, asc, offset) => "{\"fileType\":4,\"fileName\":" + Q(one)
                + ",\"orderBy\":\"" + orderBy + "\",\"asc\":\"" + asc + "\",\"offset\":" + offset + ",\"entries\":20}";

            // With name descending from offset 0, the first 20 of 25 are file25 down to file06,
            // which is what Range(6, 20).Reverse() yields. TE still reports all 25.
            JsonData byName = List(channel, 1, request("name", "desc", 0));
            Assert.Equal(25, (int)byName[0]["TE"]);
            Assert.Equal(Enumerable.Range(6, 20).Reverse().Select(i => "file" + i.ToString("00") + ".txt"), Names(byName));

            // Date ascending runs oldest first: file25 … file01. Offset 20 skips file25 to file06
            // and leaves the last five, file05 to file01.
            JsonData byDate = List(channel, 2, request("date", "asc", 20));
            Assert.Equal(new[] { "file05.txt", "file04.txt", "file03.txt", "file02.txt", "file01.txt" }, Names(byDate));
        }

        [Fact]
        public void FolderListingHasAMoreTagAndTheRestOnTheNextRequest()
        {
            for (int i = 1; i <= 25; i++)
                File.WriteAllText(Path.Combine(two, "f" + i + ".txt"), "x");
            Channel channel = Open();
            // A plain folder listing (type 4) pages at 20. For 25 files the reply is the header,
            // 20 nodes and one MOREDATA node, 22 entries in all.
            channel.Send(BASELIST, 1, PathRequest(4, two));
            JsonData first = JsonMapper.ToObject(channel.Receive(BASELIST, 1).Text);
            Assert.Equal(22, first.Count);
            JsonData more = first[21];
            Assert.Equal(MOREDATA, (int)more["FT"]);

            // The continuation request uses type MOREDATA and a path built from the folder plus
            // the MOREDATA node's TG. The reply's header offset of 20 shows it resumes after the
            // first page.
            channel.Send(BASELIST, 2, PathRequest(MOREDATA, Path.Combine(two, (string)more["TG"])));
            JsonData rest = JsonMapper.ToObject(channel.Receive(BASELIST, 2).Text);
            Assert.Equal(20, (int)rest[0]["OS"]);
            // Take(20) drops the MOREDATA node's own FN. Both sides are sorted because the order
            // within a page is not what is checked here.
            List<string> all = Names(first).Take(20).Concat(Names(rest)).ToList();
            Assert.Equal(Enumerable.Range(1, 25).Select(i => "f" + i + ".txt").OrderBy(n => n), all.OrderBy(n => n));
        }

        [Fact]
        public void AdvancedListingTypesByExtensionAndAShortcutOpensItsFolder()
        {
            Directory.CreateDirectory(Path.Combine(one, "inner"));
            File.WriteAllText(Path.Combine(one, "inner", "deep.txt"), "x");
            File.WriteAllText(Path.Combine(one, "song.MP3"), "x");
            File.WriteAllText(Path.Combine(one, "photo.jpg"), "x");
            File.WriteAllText(Path.Combine(one, "notes.txt"), "x");
            WriteShortcut(Path.Combine(one, "inner.lnk"), "inner");
            Channel channel = Open();

            JsonData list = List(channel, 1, "{\"fileType\":4,\"fileName\":" + Q(one) + ",\"orderBy\":\"name\",\"asc\":\"asc\",\"entries\":20}");
            List<string> types = new List<string>();
            for (int i = 1; i < list.Count; i++)
                types.Add(list[i]["FN"] + "=" + list[i]["FT"]);
            // The listing is sorted by name and is not recursive, so deep.txt does not appear. The
            // expected types show that the shortcut to a folder lists as FT 3 like the folder
            // itself, and that the upper-case .MP3 extension is still typed.
            Assert.Equal(new[] { "inner=3", "inner.lnk=3", "notes.txt=2", "photo.jpg=7", "song.MP3=5" }, types);

            // Listing the .lnk path lists the folder it points to, so the only name is the file
            // inside inner.
            channel.Send(BASELIST, 2, PathRequest(4, Path.Combine(one, "inner.lnk")));
            Assert.Equal(new[] { "deep.txt" }, Names(JsonMapper.ToObject(channel.Receive(BASELIST, 2).Text)));
        }

        [Fact]
        public void SearchFindsAFileByPartOfItsName()
        {
            Directory.CreateDirectory(Path.Combine(two, "sub"));
            File.WriteAllText(Path.Combine(two, "sub", "holiday-report.doc"), "x");
            File.WriteAllText(Path.Combine(one, "other.doc"), "x");
            Channel channel = Open();
            // The search reply comes back under SEARCH rather than SEARCH2, with a 30 s timeout
            // for the walk. The match lies in a subfolder of two, while one's other.doc does not
            // contain the search string.
            channel.Send(SEARCH2, 1, "{\"searchString\":\"day-rep\",\"folderName\":\"\",\"fileType\":4,\"offset\":0,\"entries\":20}");
            JsonData found = JsonMapper.ToObject(channel.Receive(SEARCH, 1, 30000).Text);
            // Two entries means the header plus the single match.
            Assert.Equal(2, found.Count);
            Assert.Equal(Path.Combine(two, "sub", "holiday-report.doc"), (string)found[1]["TG"]);
        }

        [Fact]
        public void FileInfoGivesSizeAndMd5AndAnEmptyNameAnEmptyReply()
        {
            byte[] data = Encoding.ASCII.GetBytes("twelve bytes");
            string file = Path.Combine(one, "info.bin");
            File.WriteAllBytes(file, data);
            Channel channel = Open();

            JsonData info = Ask(channel, FILEINFO, 1, "{\"fileName\":" + Q(file) + ",\"skipMD5\":0}");
            // The size is sent as a JSON string, not a number.
            Assert.Equal("12", (string)info["size"]);
            Assert.Equal(Md5(data), (string)info["md5Hash"]);
            Assert.Equal(2, (int)info["fileType"]);

            // An empty file name gets a reply with zero-length data rather than JSON.
            channel.Send(FILEINFO, 2, "{\"fileName\":\"\",\"skipMD5\":0}");
            Assert.Empty(channel.Receive(FILEINFO, 2).Data);
        }

        [Fact]
        public void RawFileDataComesInChunks()
        {
            // 2500 bytes in chunks of 1000 gives three chunks, of 1000, 1000 and 500 bytes.
            byte[] data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            string file = Path.Combine(two, "raw.bin");
            File.WriteAllBytes(file, data);
            Channel channel = Open();

            // The file name here carries a "file:" prefix, which the service accepts.
            JsonData info = Ask(channel, RAWINFO, 1, "{\"filename\":" + Q("file:" + file) + ",\"chunksize\":1000}");
            Assert.Equal(0, (int)info["status"]);
            Assert.Equal(3, (int)info["Chunks"]);
            MemoryStream received = new MemoryStream();
            for (int chunk = 0; chunk < 3; chunk++)
            {
                // The TransId from RAWINFO ties each chunk request to the open transfer. Each
                // chunk uses its own sequence number, 10 + chunk.
                channel.Send(RAWDATA, 10 + chunk, "{\"TransId\":" + (int)info["TransId"] + ",\"ChunkId\":" + chunk + "}");
                byte[] reply = channel.Receive(RAWDATA, 10 + chunk).Data;
                // Reply layout: int32 chunk id at byte 4, int32 data length at byte 8, and data
                // from byte 12.
                Assert.Equal(chunk, BitConverter.ToInt32(reply, 4));
                received.Write(reply, 12, BitConverter.ToInt32(reply, 8));
            }
            Assert.Equal(data, received.ToArray());

            // The service's own config file lies outside the configured folders, so even a read is
            // refused.
            string outside = Path.Combine(svc.Dir, "PocketCloudConfig.txt");
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, RAWINFO, 2, "{\"filename\":" + Q(outside) + "}")["status"]);
        }

        [Fact]
        public void CancelDropsTheQueuedDataRequests()
        {
            string file = Path.Combine(one, "big.bin");
            // 200 chunks of 32768 bytes, so the transfer has many more requests than the service
            // can answer before the cancel arrives.
            File.WriteAllBytes(file, new byte[200 * 32768]);
            Channel channel = Open();
            int transId = (int)Ask(channel, RAWINFO, 1, "{\"filename\":" + Q(file) + ",\"chunksize\":32768}")["TransId"];

            // 200 requests and the cancel in one frame: the cancel finds most of them still queued.
            MemoryStream frames = new MemoryStream();
            for (int i = 0; i <= 200; i++)
            {
                // Sequence numbers run 10 to 209 for the chunk requests and 210 for the cancel.
                // The cancel's JSON spells the key transId.
                byte[] json = Encoding.UTF8.GetBytes(i < 200 ? "{\"TransId\":" + transId + ",\"ChunkId\":" + i + "}" : "{\"transId\":" + transId + "}");
                // Each frame is written by hand in the same layout as Peer.Framed: sequence
                // number, command id, length, then data.
                frames.Write(BitConverter.GetBytes(10 + i), 0, 4);
                frames.Write(BitConverter.GetBytes(i < 200 ? RAWDATA : CANCEL), 0, 4);
                frames.Write(BitConverter.GetBytes(json.Length), 0, 4);
                frames.Write(json, 0, json.Length);
            }
            // All 201 CommandT frames go in one DATA peer frame, so they reach the service
            // together.
            svc.Peer.Send(Peer.DATA, channel.Conn, frames.ToArray());
            Assert.NotNull(channel.Receive(CANCEL, 210));
            int chunks = 0;
            // Seq -1 takes any RAWDATA reply, and the loop ends after 2 s without one. A count of
            // 199 or fewer shows that at least one request was dropped.
            while (channel.Receive(RAWDATA, -1, 2000) != null)
                chunks++;
            Assert.InRange(chunks, 0, 199);
        }

        void Upload(Channel channel, int seqNo, string name, byte[] data, string md5)
        {
            // Ceiling division: 2300 bytes gives (2300 + 999) / 1000 = 3 chunks.
            int chunks = (data.Length + 999) / 1000;
            channel.Send(UPLOADINIT, seqNo, "{\"filename\":\"" + name + "\",\"destination\":" + Q(two) + ",\"transId\":77,\"size\":"
                + data.Length + ",\"chunks\":" + chunks + ",\"chunksize\":1000,\"md5Hash\":\"" + md5 + "\"}");
            // UPLOADINIT puts its status in the int32 at byte 4, while each UPLOAD reply puts it
            // at byte 8.
            Assert.Equal(0, BitConverter.ToInt32(channel.Receive(UPLOADINIT, seqNo).Data, 4));
            for (int i = 0; i < chunks; i++)
            {
                byte[] chunk = data.Skip(i * 1000).Take(1000).ToArray();
                // Chunk frame: int32 transId 77, int32 chunk index, int32 length, then the bytes.
                // Sequence numbers follow on from seqNo + 1.
                channel.Send(UPLOAD, seqNo + 1 + i, BitConverter.GetBytes(77).Concat(BitConverter.GetBytes(i)).Concat(BitConverter.GetBytes(chunk.Length)).Concat(chunk).ToArray());
                Assert.Equal(0, BitConverter.ToInt32(channel.Receive(UPLOAD, seqNo + 1 + i).Data, 8));
            }
        }

        [Fact]
        public void UploadInChunksWritesTheFileAndAWrongMd5IsReported()
        {
            byte[] data = Enumerable.Range(0, 2300).Select(i => (byte)(i * 7)).ToArray();
            Channel channel = Open();
            Upload(channel, 1, "up.bin", data, Md5(data));
            // UPLOADDONE arrives without a request of its own after the last chunk, so it is
            // received with any sequence number.
            Assert.Equal(0, BitConverter.ToInt32(channel.Receive(UPLOADDONE).Data, 4));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(two, "up.bin")));

            // The same transId again: the old record is replaced, the corrupt result reported.
            Upload(channel, 10, "bad.bin", data, Md5(new byte[1]));
            // A hash that does not match the data yields status -102, and the file is not left in
            // the destination.
            Assert.Equal(-102, BitConverter.ToInt32(channel.Receive(UPLOADDONE).Data, 4));
            Assert.False(File.Exists(Path.Combine(two, "bad.bin")));
        }

        [Fact]
        public void RenameMkdirCopyMoveAndDeleteChangeTheDisk()
        {
            string a = Path.Combine(one, "a.txt"), sub = Path.Combine(one, "sub"), b = Path.Combine(one, "b.txt");
            File.WriteAllText(a, "content");
            Channel channel = Open();

            // Each step uses the previous one's result: a.txt is renamed to b.txt, copied into the
            // new sub, then moved to two. DELETE then removes sub even though it still holds the
            // copy.
            Assert.Equal(0, (int)Ask(channel, RENAME, 1, "{\"fileName\":" + Q(a) + ",\"newFileName\":\"b.txt\"}")["status"]);
            Assert.True(File.Exists(b) && !File.Exists(a));
            Assert.Equal(0, (int)Ask(channel, MKDIR, 2, "{\"directory\":" + Q(sub) + "}")["status"]);
            Assert.True(Directory.Exists(sub));
            Assert.Equal(0, (int)Ask(channel, COPY, 3, "{\"fileNames\":[" + Q(b) + "],\"destFolder\":" + Q(sub) + "}")["status"]);
            Assert.Equal("content", File.ReadAllText(Path.Combine(sub, "b.txt")));
            Assert.Equal(0, (int)Ask(channel, MOVE, 4, "{\"fileNames\":[" + Q(b) + "],\"destFolder\":" + Q(two) + "}")["status"]);
            Assert.True(File.Exists(Path.Combine(two, "b.txt")) && !File.Exists(b));
            Assert.Equal(0, (int)Ask(channel, DELETE, 5, "{\"fileNames\":[" + Q(sub) + "]}")["status"]);
            Assert.False(Directory.Exists(sub));
        }

        [Fact]
        public void ActionsOutsideTheConfiguredFoldersAreRefused()
        {
            // outside is made by the fixture but is not configured, which makes it the refused
            // location.
            string outside = svc.NewFolder("outside"), file = Path.Combine(outside, "keep.txt"), mine = Path.Combine(one, "mine.txt");
            File.WriteAllText(file, "x");
            File.WriteAllText(mine, "x");
            Channel channel = Open();

            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, DELETE, 1, "{\"fileNames\":[" + Q(file) + "]}")["status"]);
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, MOVE, 2, "{\"fileNames\":[" + Q(mine) + "],\"destFolder\":" + Q(outside) + "}")["status"]);
            // The new name climbs out of the folder with "../", and that is refused as well.
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, RENAME, 3, "{\"fileName\":" + Q(mine) + ",\"newFileName\":\"../../x.txt\"}")["status"]);
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, MKDIR, 4, "{\"directory\":" + Q(Path.Combine(outside, "new")) + "}")["status"]);

            // Uploads, web transfers, file info and listings keep to the configured folders too.
            channel.Send(UPLOADINIT, 5, "{\"filename\":\"up.txt\",\"destination\":" + Q(outside) + ",\"transId\":5,\"size\":1,\"chunks\":0,\"chunksize\":1000}");
            Assert.Equal(ACCESS_DENIED, BitConverter.ToInt32(channel.Receive(UPLOADINIT, 5).Data, 4));
            // The URL's port is only checked to be free. The test expects the requests to be
            // refused because of their file paths.
            string web = ",\"webLocation\":\"http://127.0.0.1:" + ServiceFixture.FreePort() + "/x\"}";
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, HTTPGET, 6, "{\"transId\":\"g\",\"fileName\":" + Q(Path.Combine(outside, "got.txt")) + web)["status"]);
            Assert.Equal(ACCESS_DENIED, (int)Ask(channel, HTTPPOST, 7, "{\"transId\":\"p\",\"fileName\":" + Q(file) + web)["status"]);
            channel.Send(FILEINFO, 8, "{\"fileName\":" + Q(file) + ",\"skipMD5\":0}");
            // For a refused path the file info reply is empty data, the same as for an empty name.
            Assert.Empty(channel.Receive(FILEINFO, 8).Data);
            channel.Send(BASELIST, 9, PathRequest(4, Path.GetPathRoot(outside)));
            // Listing a drive root gives a header whose ST carries ACCESS_DENIED.
            Assert.Equal(ACCESS_DENIED, (int)JsonMapper.ToObject(channel.Receive(BASELIST, 9).Text)[0]["ST"]);
            channel.Send(SEARCH2, 10, "{\"searchString\":\"keep\",\"folderName\":" + Q(outside) + ",\"fileType\":4,\"offset\":0,\"entries\":20}");
            Assert.Equal(1, JsonMapper.ToObject(channel.Receive(SEARCH, 10, 30000).Text).Count); // the header alone
            // The final checks prove that none of the refused requests touched the disk: both
            // files remain and outside holds only keep.txt.
            Assert.True(File.Exists(file) && File.Exists(mine));
            Assert.Single(Directory.GetFileSystemEntries(outside));
        }

        [Fact]
        public void ShareKeyFetchesThatFileAndNothingElse()
        {
            string shared = Path.Combine(one, "shared.txt"), other = Path.Combine(one, "other.txt");
            File.WriteAllText(shared, "for you");
            File.WriteAllText(other, "not for you");
            Channel channel = Open();
            JsonData share = Ask(channel, SHARE, 1, "{\"fileName\":" + Q(shared) + "}");
            Assert.Equal(0, (int)share["status"]);
            JsonData refused = Ask(channel, SHARE, 2, "{\"fileName\":" + Q(Path.Combine(svc.Dir, "PocketCloudConfig.txt")) + "}");
            Assert.Equal(ACCESS_DENIED, (int)refused["status"]);

            // A channel opened with the share key may read the shared file only.
            Channel keyed = Open((string)share["key"]);
            JsonData info = Ask(keyed, RAWINFO, 1, "{\"filename\":" + Q(shared) + "}");
            keyed.Send(RAWDATA, 2, "{\"TransId\":" + (int)info["TransId"] + ",\"ChunkId\":0}");
            // "for you" is 7 bytes, read from offset 12 of the chunk reply.
            Assert.Equal("for you", Encoding.UTF8.GetString(keyed.Receive(RAWDATA, 2).Data, 12, 7));
            Assert.Equal(ACCESS_DENIED, (int)Ask(keyed, RAWINFO, 3, "{\"filename\":" + Q(other) + "}")["status"]);
            keyed.Send(BASELIST, 4, new byte[0]);
            // On the keyed channel a base listing gets no reply within 2 s.
            Assert.Null(keyed.Receive(BASELIST, 4, 2000));
        }

        [Fact]
        public void HttpGetWritesTheFileAndReportsProgress()
        {
            byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            HttpListener server = new HttpListener();
            string prefix = "http://127.0.0.1:" + ServiceFixture.FreePort() + "/";
            server.Prefixes.Add(prefix);
            server.Start();
            // Serves a single request and ends, and ContentLength64 lets the client know when the
            // body is complete.
            new Thread(() =>
            {
                HttpListenerContext context = server.GetContext();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
            string target = Path.Combine(two, "download.bin");
            Channel channel = Open();

            channel.Send(HTTPGET, 1, "{\"transId\":\"t1\",\"fileName\":" + Q(target) + ",\"webLocation\":\"" + prefix + "file.bin\"}");
            // The first reply is the immediate status, and a PROGRESS frame on the same sequence
            // number follows, carrying the request's transId.
            Assert.Equal(0, (int)JsonMapper.ToObject(channel.Receive(HTTPGET, 1).Text)["status"]);
            Assert.Equal("t1", (string)JsonMapper.ToObject(channel.Receive(PROGRESS, 1).Text)["transId"]);
            Assert.Equal(body, File.ReadAllBytes(target));
            server.Stop();
        }

        [Fact]
        public void AllProgramsListTheStartMenuAndALaunchRunsAndJoinsTheMruList()
        {
            string hello = Path.Combine(svc.Dir, "hello.txt");
            // Deleting hello.txt first means its later existence proves the launch happened.
            File.Delete(hello);
            Channel channel = Open();
            channel.Send(ALLPROGRAMS, 1, new byte[0]);
            JsonData programs = JsonMapper.ToObject(channel.Receive(ALLPROGRAMS, 1).Text);
            Assert.Contains("True", Names(programs));
            Assert.Contains("Hello", Names(programs));
            string tag = null;
            for (int i = 1; i < programs.Count; i++)
                if ((string)programs[i]["FN"] == "Hello")
                    tag = (string)programs[i]["TG"];

            // The launch payload is the program's TG as raw UTF-8, not JSON.
            channel.Send(LAUNCH, 2, Encoding.UTF8.GetBytes(tag));
            Assert.True(Eventually(() => File.Exists(hello)));
            channel.Send(MRU, 3, new byte[0]);
            JsonData mru = JsonMapper.ToObject(channel.Receive(MRU, 3).Text);
            // The launched program's tag is the first node of the MRU list.
            Assert.Equal(tag, (string)mru[1]["TG"]);
        }

        [Fact]
        public void PrintersAnswer()
        {
            Channel channel = Open();
            channel.Send(PRINTERS, 1, new byte[0]);
            // Only the reply's shape is checked, not its contents.
            Assert.True(JsonMapper.ToObject(channel.Receive(PRINTERS, 1).Text).IsArray);
        }

        [Fact]
        public void TsPolicyAnswers()
        {
            Channel channel = Open();
            channel.Send(TSPOLICY, 1, new byte[0]);
            JsonData policy = JsonMapper.ToObject(channel.Receive(TSPOLICY, 1).Text);
            Assert.Equal(1, (int)policy["drivemapenabled"]); // WMI is not here: the policy allows
            Assert.Equal(1, (int)policy["printingenabled"]);
        }

        [Fact]
        public void EchoAnswers()
        {
            Channel channel = Open();
            // 250 checks that byte values above 127 come back unchanged.
            channel.Send(ECHO, 7, new byte[] { 1, 2, 3, 250 });
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, channel.Receive(ECHO, 7).Data);

            // A frame as large as the channel's 1 MB buffer, written after the small one was read.
            byte[] large = Enumerable.Range(0, 1048576 - 12).Select(i => (byte)i).ToArray();
            channel.Send(ECHO, 8, large);
            Assert.Equal(large, channel.Receive(ECHO, 8, 30000).Data);
        }
    }
}
