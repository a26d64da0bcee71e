/*
 * Turns a method name into the 32-bit id sent on the wire; sender and receiver both call it, so
 * they agree only while the names match exactly.
 */
namespace Locus.NetMessage
{
    public static class NetHash
    {
        public static int GetCachedHashCode(string str)
        {
            unchecked
            {
                var hash = 0;
                for (var i = 0; i < str.Length; i++)
                {
                    // Only the low byte of each char counts, and the multiply wraps silently.
                    // Example "ab": 0*397^97=97, then 97*397=38509, and 38509^98=38415. An empty
                    // string gives 0, and the value is computed fresh on each call.
                    hash = (hash * 397) ^ (byte) str[i];
                }

                return hash;
            }
        }
    }
}
