/*
 * Marks public fields or properties that NetReflectionSerializer reads and writes; members without
 * it are left off the wire.
 */
using System;

namespace Locus.NetMessage
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class LidParamAttribute : Attribute {
    }
}
