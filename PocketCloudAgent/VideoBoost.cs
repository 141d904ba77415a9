using LitJson;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// Video transcoding for the phone, with ffmpeg and ffprobe. The video is cut into SEGMENT_COUNT
    /// segments of equal length: segment N (file&lt;N&gt;.ts, MPEG-TS, H.264 + AAC) starts at N percent.
    /// StartVideoStreaming writes the HLS playlist of all of them under webServerPath/streamId and
    /// starts transcoding from the beginning; a request of a segment that is not made yet seeks there
    /// (SeekVideoStream): the transcoder starts again at that segment and runs on until the next
    /// segment that is already made, so a made segment is never written twice.
    /// </summary>
    public class VideoBoost
    {
        public const int SEGMENT_COUNT = 100;
        public const int SEGMENT_WAIT = 60000;     // how long a segment request may wait for its segment
        public const int SEEK_AHEAD = 2;           // segments the running transcoder may be away before a seek restarts it

        /// <summary>
        /// Data of the reply to CLIENT_STARTVIDEOBOOST (JSON): url is "&lt;streamId&gt;/&lt;playlistName&gt;" on the
        /// web server (fetched over the VIDBST channel), status a CommandInfo.VbstatusError.
        /// </summary>
        public struct VideoBoostResT
        {
            public string url;
            public int status;
        }

        public string playlistName = "playlist.m3u8";

        private Channel channel;
        private string streamDir;
        private string videoFile;
        private int videoWidth = 400;
        private int videoHeight = 300;
        private int videoBitrate = 300;
        private int audioBitrate = 56;

        private double segmentDuration;
        private bool[] segmentDone = new bool[SEGMENT_COUNT];
        private Process transcoder;
        private int runStart;                      // first segment of the running transcoder
        private int runEnd;                        // the segment after its last one
        private bool stopped;
        private object lockobject = new object();

        public VideoBoost(Channel channel, string webServerPath, int webServerPort, string streamId, int seqno, string url, CommandInfo.AppType apptype)
        {
            this.channel = channel;
            this.streamDir = Path.Combine(webServerPath, streamId);
            this.videoFile = url;
        }

        public void SetupVideoStreamingParams(int width, int height, int videoKbps, int audioKbps)
        {
            videoWidth = width;
            videoHeight = height;
            videoBitrate = videoKbps;
            audioBitrate = audioKbps;
        }

        // start: begin transcoding from the first segment now, else only when a segment is asked for
        public int StartVideoStreaming(bool start)
        {
            if (!File.Exists(videoFile))
            {
                TalnerelDebug.LogMessage("VideoBoost: no such file " + videoFile);
                return (int)CommandInfo.VbstatusError.FILE_NOT_FOUND;
            }

            double duration = GetVideoDuration();
            if (duration <= 0)
            {
                TalnerelDebug.LogMessage("VideoBoost: not a video " + videoFile);
                return (int)CommandInfo.VbstatusError.NOT_A_VIDEO;
            }
            segmentDuration = duration / SEGMENT_COUNT;

            try
            {
                Directory.CreateDirectory(streamDir);
                StringBuilder playlist = new StringBuilder();
                playlist.Append("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-PLAYLIST-TYPE:VOD\n");
                playlist.Append("#EXT-X-TARGETDURATION:" + Math.Max(1, (int)Math.Ceiling(segmentDuration)) + "\n");
                playlist.Append("#EXT-X-MEDIA-SEQUENCE:0\n");
                for (int i = 0; i < SEGMENT_COUNT; i++)
                {
                    playlist.Append("#EXTINF:" + segmentDuration.ToString("0.000", CultureInfo.InvariantCulture) + ",\nfile" + i + ".ts\n");
                }
                playlist.Append("#EXT-X-ENDLIST\n");
                File.WriteAllText(Path.Combine(streamDir, playlistName), playlist.ToString());
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: playlist " + e.Message);
                return (int)CommandInfo.VbstatusError.TRANSCODER_FAILED;
            }

            if (start)
            {
                lock (lockobject)
                {
                    if (!StartTranscoder(0))
                    {
                        return (int)CommandInfo.VbstatusError.TRANSCODER_FAILED;
                    }
                }
            }
            return (int)CommandInfo.VbstatusError.COMPLETED;
        }

        // Reply to CLIENT_STARTVIDEOBOOST; a (the caller's 0) is not part of the reply
        public void SendResponse(int seqno, string url, int a, int status)
        {
            VideoBoostResT response = new VideoBoostResT();
            response.url = url;
            response.status = status;
            byte[] data = Encoding.UTF8.GetBytes(JsonMapper.ToJson(response));

            CommandInfo.CommandT commandt = new CommandInfo.CommandT();
            commandt.nSeqNo = seqno;
            commandt.nDataSize = data.Length;
            commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_STARTVIDEOBOOST;

            TalnerelDebug.LogMessage("VideoBoost: reply " + url + " status " + status);
            channel.SendVirtualChannelCommand(ref commandt, data, -1);
        }

        // Makes segment N (file<N>.ts, from N percent of the video) and returns when it is complete
        public int SeekVideoStream(int percent)
        {
            if (percent < 0 || percent >= SEGMENT_COUNT)
            {
                return (int)CommandInfo.VbstatusError.SEGMENT_FAILED;
            }

            lock (lockobject)
            {
                if (stopped)
                {
                    return (int)CommandInfo.VbstatusError.SEGMENT_FAILED;
                }
                UpdateSegmentsDone();
                if (segmentDone[percent])
                {
                    return (int)CommandInfo.VbstatusError.COMPLETED;
                }

                int next = runStart;
                while (next < runEnd && segmentDone[next])
                {
                    next++;
                }
                if (transcoder == null || transcoder.HasExited || percent < runStart || percent >= runEnd || percent > next + SEEK_AHEAD)
                {
                    TalnerelDebug.LogMessage("VideoBoost: seek to " + percent + "%");
                    if (!StartTranscoder(percent))
                    {
                        return (int)CommandInfo.VbstatusError.TRANSCODER_FAILED;
                    }
                }
            }

            for (int waited = 0; waited < SEGMENT_WAIT; waited += 100)
            {
                Thread.Sleep(100);
                lock (lockobject)
                {
                    bool exited = transcoder == null || transcoder.HasExited;
                    UpdateSegmentsDone();
                    if (segmentDone[percent])
                    {
                        return (int)CommandInfo.VbstatusError.COMPLETED;
                    }
                    // Stopped, or the transcoder ended or went elsewhere without making it
                    if (stopped || exited || percent < runStart || percent >= runEnd)
                    {
                        break;
                    }
                }
            }
            TalnerelDebug.LogMessage("VideoBoost: segment " + percent + " not made");
            return (int)CommandInfo.VbstatusError.SEGMENT_FAILED;
        }

        public void StopVideoBoost(int reason)
        {
            lock (lockobject)
            {
                stopped = true;
                StopTranscoder();
            }
            try
            {
                Directory.Delete(streamDir, true);
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: " + e.Message);
            }
            TalnerelDebug.LogMessage("VideoBoost stopped: " + streamDir);
        }

        // Duration in seconds of the file's video (a moving picture, not a cover image); 0 if it has none
        private double GetVideoDuration()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 " +
                    "-show_entries stream=codec_type:stream_disposition=attached_pic:format=duration -of default=nw=1 " + Quote(videoFile));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process probe = Process.Start(psi))
                {
                    probe.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { };
                    probe.BeginErrorReadLine();
                    string output = probe.StandardOutput.ReadToEnd();
                    probe.WaitForExit();

                    double duration;
                    Match m = Regex.Match(output, @"^duration=([0-9.]+)", RegexOptions.Multiline);
                    if (probe.ExitCode == 0 && output.Contains("codec_type=video") && !output.Contains("attached_pic=1") &&
                        m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out duration))
                    {
                        return duration;
                    }
                }
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: ffprobe " + e.Message);
            }
            return 0;
        }

        // Runs ffmpeg from segment first up to the next segment already made (called under lockobject)
        private bool StartTranscoder(int first)
        {
            StopTranscoder();

            int end = first + 1;
            while (end < SEGMENT_COUNT && !segmentDone[end])
            {
                end++;
            }
            string start = (first * segmentDuration).ToString("0.000", CultureInfo.InvariantCulture);
            string length = ((end - first) * segmentDuration).ToString("0.000", CultureInfo.InvariantCulture);
            string segment = segmentDuration.ToString("0.000", CultureInfo.InvariantCulture);
            string listFile = Path.Combine(streamDir, "segments.txt");

            try
            {
                File.Delete(listFile);
                string args = "-hide_banner -nostdin -loglevel error -y -ss " + start + " -i " + Quote(videoFile) +
                    " -map 0:v:0 -map 0:a:0? -t " + length +
                    " -vf " + Quote("scale=" + videoWidth + ":" + videoHeight + ":force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2") +
                    " -c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v " + videoBitrate + "k" +
                    " -force_key_frames " + Quote("expr:gte(t,n_forced*" + segment + ")") +
                    " -c:a aac -ac 2 -b:a " + audioBitrate + "k -muxdelay 0 -muxpreload 0" +
                    " -f segment -segment_format mpegts -segment_time " + segment + " -segment_start_number " + first +
                    " -initial_offset " + start + " -segment_list " + Quote(listFile) + " -segment_list_type flat " +
                    Quote(Path.Combine(streamDir, "file%d.ts"));

                ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", args);
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                transcoder = Process.Start(psi);
                transcoder.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        TalnerelDebug.LogMessage("VideoBoost ffmpeg: " + e.Data);
                    }
                };
                transcoder.BeginErrorReadLine();
                runStart = first;
                runEnd = end;
                TalnerelDebug.LogMessage("VideoBoost: transcoding segments " + first + " to " + (end - 1));
                return true;
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: ffmpeg " + e.Message);
                transcoder = null;
            }
            return false;
        }

        // Ends the running ffmpeg and removes the segment it left unfinished (called under lockobject)
        private void StopTranscoder()
        {
            if (transcoder == null)
            {
                return;
            }
            try
            {
                if (!transcoder.HasExited)
                {
                    transcoder.Kill();
                }
                transcoder.WaitForExit();
                UpdateSegmentsDone();
                for (int i = runStart; i < runEnd; i++)
                {
                    if (!segmentDone[i])
                    {
                        File.Delete(Path.Combine(streamDir, "file" + i + ".ts"));
                    }
                }
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: stop ffmpeg " + e.Message);
            }
            transcoder.Dispose();
            transcoder = null;
        }

        // ffmpeg lists each segment it has completed in segments.txt
        private void UpdateSegmentsDone()
        {
            try
            {
                using (FileStream file = new FileStream(Path.Combine(streamDir, "segments.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Match m = Regex.Match(line, @"^file([0-9]+)\.ts$");
                        int n;
                        if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n < SEGMENT_COUNT)
                        {
                            segmentDone[n] = true;
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
                TalnerelDebug.LogMessage("VideoBoost: " + e.Message);
            }
        }

        // One command-line argument: Mono on Unix splits the line like a POSIX shell, Windows by its own rules
        private static string Quote(string arg)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return "'" + arg.Replace("'", "'\\''") + "'";
            }
            return "\"" + Regex.Replace(arg.Replace("\"", "\\\""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
