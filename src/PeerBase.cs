/*
 * Holds the state of one connection: encryption, a method table keyed by int, the Lidgren
 * connection, its listener and the ClientPeer that runs its coroutines. Instances are pooled.
 * GetOne reuses a recycled one or makes a new one, and Recycle clears every field before queueing
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using Lidgren.Network;
using UnityEngine;

namespace Locus.NetMessage
{
    public class PeerBase
    {
        internal NetAESEncryption encryption;
        internal Dictionary<int, NetMethod> methodDic;
        internal NetConnection connection;
        internal INetListener listener;
        internal ClientPeer mbForCoroutine;

        /// <summary>
        /// Needs mbForCoroutine to be set; it is null on a fresh or recycled instance.
        /// </summary>
        internal Coroutine StartCoroutine(IEnumerator ienumerator)
        {
            return mbForCoroutine.StartCoroutine(ienumerator);
        }

        private static readonly Queue<PeerBase> peerPool = new Queue<PeerBase>();
        internal static PeerBase GetOne()
        {
            if (peerPool.Count > 0)
            {
                return peerPool.Dequeue();
            }
            return new PeerBase();
        }
        internal static void Recycle(PeerBase peer)
        {
            peer.encryption = null;
            peer.methodDic = null;
            peer.connection = null;
            peer.listener = null;
            peer.mbForCoroutine = null;
            peerPool.Enqueue(peer);
        }
    }
}
