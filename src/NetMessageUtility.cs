/*
 * Reports whether a type is exactly a generic Dictionary<,>; Dictionary<int,string> gives true,
 * while a non-generic class deriving from a dictionary or any other generic type gives false.
 */
using System;
using System.Collections.Generic;

namespace Locus.NetMessage
{
    public static class NetMessageUtility
    {
        public static bool IsDictionary(this Type t)
        {
            if (t.IsGenericType == false)
            {
                return false;
            }

            return typeof(Dictionary<,>) == t.GetGenericTypeDefinition();
        }
    }
}
