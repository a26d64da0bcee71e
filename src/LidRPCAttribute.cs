/*
 * Marks listener methods that NetMethod registers as callable handlers; the constructor's number
 * is kept in a private field.
 */
using System;

namespace Locus.NetMessage
{
    [AttributeUsage(AttributeTargets.Method)]
    public class LidRPCAttribute : Attribute {
        private int _num;

        public LidRPCAttribute(int num = 0)
        {
            _num = num;
        }
    }
}
