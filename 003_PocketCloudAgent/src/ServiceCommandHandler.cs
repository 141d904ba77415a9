using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// The wizard's client of the service's control port (issue 3: not finished yet).
    /// </summary>
    public class ServiceCommandHandler
    {
        public ServiceCommandHandler(object a, object b, object c, object d)
        {
        }

        public int Login(string username, string password)
        {
            return (int)StatusCode.AGENT_URL_CONNECTION_FAILED_ERROR;
        }

        public void DestroyAetherConnection()
        {
        }

        public void UpdatePresence()
        {
        }
    }
}
