using System;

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

            return typeof(System.Collections.Generic.Dictionary<,>) == t.GetGenericTypeDefinition();
        }
    }
}
