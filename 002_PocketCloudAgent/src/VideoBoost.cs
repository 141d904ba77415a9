using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// Video transcoding for the phone (issue 7: not finished yet).
    /// </summary>
    public class VideoBoost
    {
        public string playlistName = "";

        public VideoBoost(Channel channel, string webServerPath, int webServerPort, string streamId, int seqno, string url, CommandInfo.AppType apptype)
        {
        }

        public void SetupVideoStreamingParams(int width, int height, int videoKbps, int audioKbps)
        {
        }

        public int StartVideoStreaming(bool start)
        {
            return -1;
        }

        public void SendResponse(int seqno, string url, int a, int status)
        {
        }

        public int SeekVideoStream(int percent)
        {
            return -1;
        }

        public void StopVideoBoost(int reason)
        {
        }
    }
}
