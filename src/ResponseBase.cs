/*
 * Tracks requests that are waiting for a reply. Each ResponseBase takes the next request id when
 * it is built and registers itself in a static table. DispatchResponse reads the id from an
 * incoming message, hands the message to the waiting response and drops it from the table.
 * WaitUntilDone polls in a coroutine until a code arrives or time runs out, then marks TimeOut or
 * Disconnected depending on the connection status. HandleOPRDisconnectError fails every pending
 * response of a closed connection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Lidgren.Network;
using UnityEngine;

namespace Locus.NetMessage
{
    /// <summary>
    /// Negative codes are local states; any code read from a reply, whatever its value, is stored
    /// as is.
    /// </summary>
    public enum OPRErrorCode : sbyte
    {
        Ok = 0,
        TimeOut = -3,
        ServerError = -1,
        NotDone = -2,
        Disconnected = -4
    }

    public class ResponseBase
    {
        /// <summary>
        /// Shared by all connections. Entries leave only when a reply is dispatched or their
        /// connection's disconnect is handled, so a timed-out response stays registered.
        /// </summary>
        private static Dictionary<int, ResponseBase> waitingResponseDic = new Dictionary<int, ResponseBase>();
        /// <summary>
        /// The first id issued is int.MinValue + 1; Interlocked.Increment wraps from int.MaxValue
        /// back to int.MinValue.
        /// </summary>
        private static int currentReqID = int.MinValue;
        private readonly NetConnection connection;
        public int reqID;
        private sbyte returnCode = (sbyte)OPRErrorCode.NotDone;
        protected object[] retVal;
        protected System.Action succeedAction;
        protected System.IDisposable timeoutSchedule;

        /// <summary>
        /// Overwritten in the constructor by the connection timeout plus one second.
        /// </summary>
        private float m_timeOut = 5f;

        /// <summary>
        /// Any code but NotDone counts as done, including TimeOut and Disconnected; only Ok counts
        /// as success.
        /// </summary>
        public bool IsDone { get { return OPRErrorCode.NotDone != (OPRErrorCode)returnCode; } }
        public bool IsSucceeded { get { return OPRErrorCode.Ok == (OPRErrorCode)returnCode; } }
        public sbyte ReturnCode { get { return returnCode; } }

        public static void DispatchResponse(NetIncomingMessage msg)
        {
            // A reply starts with the Int32 request id; Received reads what follows.
            int reqID = msg.ReadInt32();
            ResponseBase resBase;
            if (waitingResponseDic.TryGetValue(reqID, out resBase))
            {
                // If Received throws, Remove is skipped and the entry stays registered.
                resBase.Received(msg);
                waitingResponseDic.Remove(reqID);
            }
            else
            {
                NetDebug.Log("Couldn't find response maybe already timed out");
            }
        }

        public ResponseBase(NetConnection conn)
        {
            reqID = Interlocked.Increment(ref currentReqID);
            connection = conn;
            // E.g. a ConnectionTimeout of 25 gives a 26-second wait.
            m_timeOut = conn.Peer.Configuration.ConnectionTimeout + 1f;
            // Add throws if the id is already registered, which needs the counter to wrap while an
            // old entry remains.
            waitingResponseDic.Add(reqID, this);
        }

        public void Received(NetIncomingMessage msg)
        {
            // After the id comes an sbyte code. Only on Ok is one value read per slot, in slot
            // order; on any other code the slots keep their Type objects.
            sbyte returnCode = msg.ReadSByte();
            if (returnCode == (sbyte)OPRErrorCode.Ok)
            {
                for (int i = 0; i < retVal.Length; i++)
                {
                    retVal[i] = msg.Deserialize((System.Type)retVal[i]);
                }
            }
            // Set only after the slots are filled, so IsSucceeded is never true while the slots
            // still hold Types.
            this.returnCode = returnCode;
            // Runs for every received code, not just Ok.
            if (succeedAction != null) succeedAction();
        }

        public void Errored(OPRErrorCode error)
        {
            returnCode = (sbyte)error;
        }

        /// <summary>
        /// Any timeout of zero or less uses m_timeOut; yield the returned Coroutine to wait on it.
        /// </summary>
        public Coroutine WaitUntilDone(float timeOut = -1f)
        {
            return UnityCoroutine.Start( _WaitUntilDone(timeOut));
        }
        
        IEnumerator _WaitUntilDone(float forceTimeOut)
        {
            // Only a NotDone, TimeOut or Disconnected code starts a wait; a later wait after
            // TimeOut can still catch the reply because the entry stays registered.
            if (returnCode != (sbyte)OPRErrorCode.TimeOut
                && returnCode != (sbyte)OPRErrorCode.Disconnected
                && returnCode != (sbyte)OPRErrorCode.NotDone)
            {
                DBG.LogWarning("[WaitUntilDone] Already received returnCode : " + ((OPRErrorCode)returnCode) + " hash:" + GetHashCode());
                yield break;
            }
            returnCode = (sbyte)OPRErrorCode.NotDone;

            float actualTimeout = forceTimeOut <= 0 ? m_timeOut : forceTimeOut;

            // Real time, so Time.timeScale does not stretch the wait.
            float crntTime = Time.realtimeSinceStartup;
            while (!IsDone)
            {
                // E.g. starting at 10.0 s with a 6 s timeout, the error is set once the clock
                // passes 16.0; that code ends the loop at the next check.
                if (Time.realtimeSinceStartup > crntTime + actualTimeout)
                {
                    if (connection.Status == NetConnectionStatus.Connected)
                    {
                        Errored(OPRErrorCode.TimeOut);
                        DBG.LogWarning("[WaitUntilDone] Timeout OCCURED! hash:" + GetHashCode() + " forceTimeOut:" + forceTimeOut + " actualTimeout:" + actualTimeout);
                    }
                    else
                    {
                        Errored(OPRErrorCode.Disconnected);
                        DBG.LogWarning("[WaitUntilDone] Disconnected OCCURED! hash:" + GetHashCode() + " forceTimeOut:" + forceTimeOut + " actualTimeout:" + actualTimeout);
                    }
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Matches are collected first, because removing from the dictionary while enumerating it
        /// would throw.
        /// </summary>
        public static void HandleOPRDisconnectError(NetConnection conn)
        {
            List<ResponseBase> removeList = new List<ResponseBase>();
            foreach (var res in waitingResponseDic)
            {
                if (res.Value.connection == conn ) removeList.Add(res.Value);
            }
            for (int i = 0; i < removeList.Count; i++)
            {
                removeList[i].Errored(OPRErrorCode.Disconnected);
                waitingResponseDic.Remove(removeList[i].reqID);
            }
        }
    }

    /// <summary>
    /// Holds a return code and return objects; the array starts empty rather than null.
    /// </summary>
    public class ReturnResponseBase
    {
        private sbyte returnCode;
        protected object[] returnObjArr = new object[0];
        public sbyte ReturnCode { get { return returnCode; } }
        public object[] GetReturnObjArr() { return returnObjArr; }
    }
}
