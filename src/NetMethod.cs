/*
 * Builds, once per listener type, a table from method-name hash to a NetMethod describing each
 * public method marked LidRPC, and keeps it in the static methodTypeDic. NetMessageHandler reads
 * the entry to learn parameter types, whether the handler is a coroutine and whether a response
 * object must be created. FakeHandlerForUnity makes the reflective call on the peer's listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Locus.NetMessage
{
    public class NetMethod
    {
        /// <summary>
        /// Keyed by listener type and shared by every connection of that type; entries are never
        /// removed.
        /// </summary>
        public static readonly Dictionary<Type, Dictionary<int, NetMethod>> methodTypeDic =
            new Dictionary<Type, Dictionary<int, NetMethod>>();

        public FakeHandlerForUnity handler;
        public MethodInfo method;
        public LidRPCAttribute attribute;
        public ParameterInfo[] parameters;
        public bool isCoroutine;
        /// <summary>
        /// Ends up true only when the method returns void or IEnumerator and its last parameter
        /// derives from ReturnResponseBase.
        /// </summary>
        public bool haveReturnResponse;
        public Func<ReturnResponseBase> responseCtor;

        public static void CollectMethodInfo(Type type)
        {
            // Types already collected, and types that aren't listeners, leave without changes.
            if (methodTypeDic.ContainsKey(type))
            {
                return;
            }

            if (typeof(INetListener).IsAssignableFrom(type) == false)
            {
                return;
            }

            var dic = new Dictionary<int, NetMethod>();
            methodTypeDic.Add(type, dic);
            foreach (var m in type.GetMethods())
            {
                // Every public method, marked or not, is checked against the methods already
                // registered, so any later method whose name hashes like a registered one throws,
                // including an overload of a registered method.
                var hash = NetHash.GetCachedHashCode(m.Name);
                if (dic.ContainsKey(hash))
                {
                    var info = dic[hash];

                    var existingName = info.method.Name;
                    throw new Exception("Method name hashcode collision : " + existingName + " and " + m.Name);
                }

                if (m.IsDefined(typeof(LidRPCAttribute), false))
                {
                    var info = new NetMethod();
                    info.handler = new FakeHandlerForUnity(info);
                    info.method = m;
                    info.attribute = m.GetCustomAttributes(typeof(LidRPCAttribute), false)[0] as LidRPCAttribute;
                    info.parameters = m.GetParameters();
                    info.isCoroutine = m.ReturnType == typeof(IEnumerator);
                    info.haveReturnResponse = m.ReturnType == typeof(IEnumerator) || m.ReturnType == typeof(void);

                    if (info.haveReturnResponse && info.parameters.Length > 0)
                    {
                        var lastParamType = info.parameters[info.parameters.Length - 1].ParameterType;
                        // IsSubclassOf excludes ReturnResponseBase itself, so only derived
                        // response types qualify.
                        if (lastParamType.IsSubclassOf(typeof(ReturnResponseBase)))
                        {
                            // Creates a new instance per call, so each request gets its own
                            // response object.
                            info.responseCtor = () => { return (ReturnResponseBase) Activator.CreateInstance(lastParamType); };
                        }
                    }
                    info.haveReturnResponse = info.responseCtor != null;

                    dic.Add(hash, info);
                }
            }
        }

        public class FakeHandlerForUnity
        {
            private readonly NetMethod method;

            public FakeHandlerForUnity(NetMethod netMethod)
            {
                method = netMethod;
            }

            /// <summary>
            /// Calls the stored method on peer.listener with the given arguments and returns its
            /// result, which is null for void methods.
            /// </summary>
            public object Invoke(PeerBase peer, object[] parameters)
            {
                return method.method.Invoke(peer.listener, parameters);
            }
        }
    }
}
