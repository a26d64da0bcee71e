/*
 * Thin logging forwarders used by the networking code; Log goes through DBG's switchable Log and
 * Warn always reaches the warning log.
 */
namespace Locus.NetMessage
{

    public class NetDebug
    {
        public static void Log(string msg)
        {
            DBG.Log(msg);
        }

        public static void Warn(string msg)
        {
            DBG.LogWarning(msg);
        }
    }
}
