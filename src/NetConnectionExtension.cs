/*
 * Extension methods that build and send RPC and OPR messages over a Lidgren connection. Each
 * message is a type byte, then (for OPR) a request id, then the name hash from NetHash, then every
 * parameter serialized in order, matching what NetMessageHandler reads. The OPR variants create
 * the Response object first and send its reqID, so a reply carrying that id can be matched to it.
 * Encrypted sends and all OPR sends need a PeerBase in the connection's Tag; without one they
 * return and send nothing. Plain SendRPC does not read the Tag.
 */
using Lidgren.Network;

namespace Locus.NetMessage
{
    public static class NetConnectionExtension
    {
        /// <summary>
        /// Same path as the encrypted overloads but with encrypt false; the Response object is
        /// returned even when nothing was sent.
        /// </summary>
        public static Response<T1, T2, T3> SendOPR<T1, T2, T3>(this NetConnection conn, string methodName,
            params object[] parameters)
        {
            var response = new Response<T1, T2, T3>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, false);
            return response;
        }

        public static Response<T> SendOPREncrypted<T>(this NetConnection conn, string methodName,
            params object[] parameters)
        {
            var response = new Response<T>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, true);
            return response;
        }


        public static Response<T1, T2> SendOPREncrypted<T1, T2>(this NetConnection conn, string methodName,
            params object[] parameters)
        {
            var response = new Response<T1, T2>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, true);
            return response;
        }

        public static Response<T1, T2, T3> SendOPREncrypted<T1, T2, T3>(this NetConnection conn, string methodName,
            params object[] parameters)
        {
            var response = new Response<T1, T2, T3>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, true);
            return response;
        }

        public static Response<T1, T2, T3, T4> SendOPREncrypted<T1, T2, T3, T4>(this NetConnection conn,
            string methodName, params object[] parameters)
        {
            var response = new Response<T1, T2, T3, T4>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, true);
            return response;
        }

        public static Response<T1, T2, T3, T4, T5> SendOPREncrypted<T1, T2, T3, T4, T5>(this NetConnection conn,
            string methodName, params object[] parameters)
        {
            var response = new Response<T1, T2, T3, T4, T5>(conn);
            conn.SendOPRInternal(methodName, response.reqID, parameters, true);
            return response;
        }

        /// <summary>
        /// Shared by every OPR overload. The delivery is always reliable-ordered on channel 0, and
        /// encryption uses the AES object created when the connection reached Connected.
        /// </summary>
        private static void SendOPRInternal(this NetConnection conn, string methodName, int reqId, object[] parameters,
            bool encrypt)
        {
            var peer = conn.Tag as PeerBase;
            if (peer == null)
            {
                return;
            }


            var msg = conn.Peer.CreateMessage();
            msg.Write((byte) NetMessageType.OPR);
            msg.Write(reqId);
            msg.Write(NetHash.GetCachedHashCode(methodName));
            for (var i = 0; i < parameters.Length; i++)
            {
                // Parameters are written in argument order with no count, so the receiver must
                // expect exactly this number and these types.
                NetSerializers.Serialize(msg, parameters[i]);
            }

            if (encrypt)
            {
                msg.Encrypt(peer.encryption);
                conn.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, 0);
            }
            else
            {
                conn.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, 0);
            }
        }

        /// <summary>
        /// Defaults to reliable-ordered delivery on channel 0 with no encryption.
        /// </summary>
        public static void SendRPC(this NetConnection conn, string methodName, params object[] parameters)
        {
            conn.SendRPC(NetDeliveryMethod.ReliableOrdered, 0, methodName, parameters);
        }

        public static void SendRPC(this NetConnection conn, NetDeliveryMethod method, int channel, string methodName,
            params object[] parameters)
        {
            var msg = conn.Peer.CreateMessage();
            msg.Write((byte) NetMessageType.RPC);
            msg.Write(NetHash.GetCachedHashCode(methodName));
            for (var i = 0; i < parameters.Length; i++)
            {
                NetSerializers.Serialize(msg, parameters[i]);
            }

            conn.SendMessage(msg, method, channel);
        }


        /// <summary>
        /// Like SendRPC but always reliable-ordered on channel 0, and sent encrypted with the
        /// peer's AES object.
        /// </summary>
        public static void SendRPCEncrypted(this NetConnection conn, string methodName, params object[] parameters)
        {
            var peer = conn.Tag as PeerBase;
            if (peer == null)
            {
                return;
            }

            var msg = conn.Peer.CreateMessage();
            msg.Write((byte) NetMessageType.RPC);
            msg.Write(NetHash.GetCachedHashCode(methodName));
            for (var i = 0; i < parameters.Length; i++)
            {
                NetSerializers.Serialize(msg, parameters[i]);
            }

            msg.Encrypt(peer.encryption);
            conn.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, 0);
        }

        /// <summary>
        /// False for a null connection as well as for any status other than Connected.
        /// </summary>
        public static bool IsConnected(this NetConnection connection)
        {
            return connection != null && connection.Status == NetConnectionStatus.Connected;
        }

        /// <summary>
        /// A null connection reports None, while a live connection still at None reports
        /// InitiatedConnect, so callers see a just-created connection as already connecting.
        /// </summary>
        public static NetConnectionStatus GetStatus(this NetConnection connection)
        {
            if (connection != null)
            {
                return connection.Status == NetConnectionStatus.None
                    ? NetConnectionStatus.InitiatedConnect
                    : connection.Status;
            }

            return NetConnectionStatus.None;
        }

        /// <summary>
        /// Disconnects with the reason string "0".
        /// </summary>
        public static void Disconnect(this NetConnection connection)
        {
            connection.Disconnect("0");
        }
    }
}
