/*
 * Lists three message kinds, each backed by a single byte.
 */
namespace Locus.NetMessage
{
    public enum NetMessageType : byte
    {
        RPC,
        OPR,
        OPRResponse
    }
}
