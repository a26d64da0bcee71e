/*
 * Handles one data message for a peer. It first decrypts with the peer's encryption, then reads a
 * type byte and dispatches. RPCs call the listener method with no reply. OPRs call it and send
 * back an OPRResponse with the request id, a return code and, on Ok, the return values.
 * OPRResponses go to ResponseBase. An OPR reply is encrypted only when the request was.
 */
using System;
using System.Collections;
using Lidgren.Network;

namespace Locus.NetMessage
{
    public static class NetMessageHandler
    {
        public static void HandleIncommingMessage(NetIncomingMessage msg, PeerBase peer)
        {
            // The decrypt result is kept on the message so the OPR reply can mirror it; an unknown
            // type byte falls through and is ignored.
            msg.WasEncrytped = msg.Decrypt(peer.encryption);

            var type = msg.ReadByte();
            switch (type)
            {
                case (byte) NetMessageType.RPC:
                    HandleRPC(peer, msg);
                    break;
                case (byte) NetMessageType.OPR:
                    HandleOPR(peer, msg);
                    break;
                case (byte) NetMessageType.OPRResponse:
                    ResponseBase.DispatchResponse(msg);
                    break;
            }
        }

        private static void HandleRPC(PeerBase peer, NetIncomingMessage msg)
        {
            var hash = msg.ReadInt32();
            NetMethod info;
            // An unknown hash is only logged, and the rest of the message is never read.
            if (!peer.methodDic.TryGetValue(hash, out info))
            {
                NetDebug.Warn("Method not found");
                return;
            }

            var parameters = new object[info.parameters.Length];

            try
            {
                for (var i = 0; i < info.parameters.Length; i++)
                {
                    // Values are read in declaration order using each parameter's declared type. A
                    // failure is rethrown with the method name, and ClientPeer.Update's loop logs
                    // it.
                    parameters[i] = NetSerializers.Deserialize(msg, info.parameters[i].ParameterType);
                }
            }
            catch (Exception e)
            {
                throw new Exception("deserializing faild at " + info.method.Name, e);
            }

            if (info.isCoroutine)
            {
                peer.StartCoroutine((IEnumerator) info.handler.Invoke(peer, parameters));
            }
            else
            {
                info.handler.Invoke(peer, parameters);
            }
        }

        private static void HandleOPR(PeerBase peer, NetIncomingMessage msg)
        {
            // Reads the request id before the hash, the same order SendOPRInternal writes them.
            var reqId = msg.ReadInt32();
            var hash = msg.ReadInt32();
            NetMethod info;
            // An unknown method still gets a ServerError reply carrying reqId, sent unencrypted,
            // so the caller hears back for that request.
            if (!peer.methodDic.TryGetValue(hash, out info))
            {
                //!! 실패
                SendFailedOPR(msg, reqId);
                return;
            }

            var parameters = new object[info.parameters.Length];

            var paramLength = 0;
            // The default object is what the coroutine path reports when the handler has no
            // response parameter.
            ReturnResponseBase responseObj = new ReturnResponseBase();
            // The last parameter is a fresh response object, not wire data, so only Length-1
            // values are read; for a handler (int a, string b, MyResponse r), two values are read
            // and r comes from responseCtor.
            if (info.haveReturnResponse)
            {
                paramLength = info.parameters.Length - 1;
                responseObj = info.responseCtor();
                parameters[parameters.Length - 1] = responseObj;
            }
            else
            {
                paramLength = info.parameters.Length;
            }

            try
            {
                for (var i = 0; i < paramLength; i++)
                {
                    parameters[i] = NetSerializers.Deserialize(msg, info.parameters[i].ParameterType);
                }
            }
            catch (Exception e)
            {
                throw new Exception("deserializing faild at " + info.method.Name, e);
            }

            // Created before the handler runs so the coroutine closure below can capture it.
            var responseMsg = msg.SenderConnection.Peer.CreateMessage();
            if (info.isCoroutine)
            {
                // Copied out because ClientPeer.Update recycles msg as soon as dispatch returns,
                // while this closure runs only after the coroutine ends.
                var wasEncrypted = msg.WasEncrytped;
                var connection = msg.SenderConnection;
                Action next = () =>
                {
                    responseMsg.Write((byte) NetMessageType.OPRResponse);
                    responseMsg.Write(reqId);
                    responseMsg.Write(responseObj.ReturnCode);
                    if (responseObj.ReturnCode == (sbyte) OPRErrorCode.Ok)
                    {
                        var returns = responseObj.GetReturnObjArr();

                        for (var i = 0; i < returns.Length; i++)
                        {
                            NetSerializers.Serialize(responseMsg, returns[i]);
                        }
                    }

                    if (wasEncrypted)
                    {
                        responseMsg.Encrypt(peer.encryption);
                    }

                    connection.SendMessage(responseMsg, NetDeliveryMethod.ReliableOrdered, 0);
                };

                // The response is written and sent only when the handler's coroutine finishes, so
                // the handler can fill responseObj across frames.
                peer.StartCoroutine(SendCoroutineResponse(peer, (IEnumerator) info.handler.Invoke(peer, parameters),
                    next));
            }
            else if (info.haveReturnResponse)
            {
                responseMsg.Write((byte) NetMessageType.OPRResponse);
                responseMsg.Write(reqId);
                // The handler fills responseObj during this call; its ReturnCode is written
                // afterwards, and return values follow only when it is Ok.
                info.handler.Invoke(peer, parameters);

                responseMsg.Write(responseObj.ReturnCode);
                if (responseObj.ReturnCode == (sbyte) OPRErrorCode.Ok)
                {
                    var returns = responseObj.GetReturnObjArr();

                    for (var i = 0; i < returns.Length; i++)
                    {
                        NetSerializers.Serialize(responseMsg, returns[i]);
                    }
                }

                if (msg.WasEncrytped)
                {
                    responseMsg.Encrypt(peer.encryption);
                }

                // peer.connection is the same connection whose Tag points to this peer, set in
                // ConnectToServer.
                peer.connection.SendMessage(responseMsg, NetDeliveryMethod.ReliableOrdered, 0);
            }
            else
            {
                // The method's single return value is serialized with its declared return type,
                // always under an Ok code.
                var returnValue = info.handler.Invoke(peer, parameters);
                responseMsg.Write((byte) NetMessageType.OPRResponse);
                responseMsg.Write(reqId);
                responseMsg.Write((sbyte) OPRErrorCode.Ok);
                NetSerializers.Serialize(responseMsg, returnValue, info.method.ReturnType);

                if (msg.WasEncrytped)
                {
                    responseMsg.Encrypt(peer.encryption);
                }

                peer.connection.SendMessage(responseMsg, NetDeliveryMethod.ReliableOrdered, 0);
            }
        }

        private static IEnumerator SendCoroutineResponse(PeerBase target, IEnumerator wait, Action next)
        {
            // Yielding the nested coroutine waits until the handler finishes, and only then does
            // next send the reply.
            yield return target.StartCoroutine(wait);
            next();
        }

        /// <summary>
        /// Writes only the type byte, reqId and return code, with no payload and no encryption;
        /// ServerError is the default code.
        /// </summary>
        private static void SendFailedOPR(NetIncomingMessage msg, int reqId, sbyte returnCode = (sbyte) OPRErrorCode.ServerError)
        {
            var outMsg = msg.SenderConnection.Peer.CreateMessage();
            outMsg.Write((byte) NetMessageType.OPRResponse);
            outMsg.Write(reqId);
            outMsg.Write(returnCode);
            msg.SenderConnection.SendMessage(outMsg, NetDeliveryMethod.ReliableOrdered, 0);
        }
    }
}
