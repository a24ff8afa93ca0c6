using System;

namespace meldaTo.Classes
{
    // Points every service address at the server named by MELDATO_SERVER_URL (scheme, host and port);
    // the path stays. Unset, the address stays as it is.
    public static class ServiceAddress
    {
        public static string Resolve(string address)
        {
            var server = Environment.GetEnvironmentVariable("MELDATO_SERVER_URL");
            if (string.IsNullOrEmpty(server))
            {
                return address;
            }

            var original = new Uri(address);
            return new Uri(new Uri(server), original.PathAndQuery).ToString();
        }
    }
}
