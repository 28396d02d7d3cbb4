using System;

namespace CLCore.Models
{
    public static class FeaturedServer
    {
        public static bool IsFeatured(ServerConfiguration server)
        {
            // The official server is "QuaroRia" ignoring case; "quaroria " or "quaroria." is a
            // custom server.
            return server != null && string.Equals(server.ServerName, "QuaroRia", StringComparison.OrdinalIgnoreCase);
        }
    }
}
