using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// The service's local web server (issue 7: not finished yet).
    /// </summary>
    public class TalnerelWebServerHelper
    {
        public TalnerelWebServerHelper(TalnerelVideoBoostSeekCallback seekCallback, int port, string rootPath)
        {
        }

        public void stop_webserver()
        {
        }
    }

    public class TalnerelWebServerConnection
    {
    }

    public class TalnerelWebServerRequestInfo
    {
    }
}
