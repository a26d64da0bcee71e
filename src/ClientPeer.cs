/*
 * A Unity component that owns one Lidgren client peer, opens outgoing connections and pumps
 * incoming messages every frame. ConnectToServer registers the listener type's marked methods
 * through NetMethod and sends the intro text and token in the connect message. It also tags the
 * connection with a pooled PeerBase that carries the listener, its method table and this component
 * for coroutines. Update drains the queue, turning status changes into listener callbacks and
 * handing data to NetMessageHandler; on Connected it builds AES encryption from the server's hail
 * string. Several members use client without a null check, so StartPeer must run first. On pause,
 * a worker thread disconnects every connection after BackgroundDisconnectTimeout ms unless a
 * resume disposes its token first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lidgren.Network;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Locus.NetMessage
{
    public class ClientPeer : MonoBehaviour
    {
        /// <summary>
        /// The single Lidgren peer; it stays null until StartPeer, which is why Update, OnDisable
        /// and ConnectToServer check it first.
        /// </summary>
        private NetPeer client;
        private List<Type> addedSerializerType = new List<Type>();

        /// <summary>
        /// When true, pausing also switches the peer into background mode; resuming clears
        /// background mode whatever this flag says.
        /// </summary>
        public bool UseBackgroundPingDisable = false;
        /// <summary>
        /// Reachability seen at connect time or at the last Update, compared each frame so that
        /// only a change triggers a retry request.
        /// </summary>
        private NetworkReachability oldReachability;

        /// <summary>
        /// Milliseconds the pause-time thread sleeps before disconnecting; with 5000, a pause
        /// shorter than five seconds keeps the connections.
        /// </summary>
        private int backgroundDisconnectTimeout = 5000;

        public int BackgroundDisconnectTimeout
        {
            get { return backgroundDisconnectTimeout; }
            set { backgroundDisconnectTimeout = value; }
        }

        /// <summary>
        /// Rebinds the socket only when the requested value differs from the current one and
        /// returns whether that happened, so calling twice with true returns true and then false.
        /// </summary>
        public bool SetIpv6Enable(bool bEnable)
        {
            if (client.Ipv6Enabled != bEnable)
            {
                client.Ipv6Enabled = bEnable;
                client.BindSocket(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null config gets a default limited to three handshake attempts; any config, passed in
        /// or default, is then forced to outgoing-only with connection glue on before the peer
        /// starts.
        /// </summary>
        public void StartPeer(NetPeerConfiguration config = null)
        {
            if (config == null)
            {
                config = new NetPeerConfiguration("MyApp");

                config.MaximumHandshakeAttempts = 3;
            }

            config.AcceptIncomingConnections = false;
            config.SendConnectionGlue = true;
            client = new NetPeer(config);
            client.Start();
        }


        /// <summary>
        /// Rebinds when the peer's own IPv6 detection disagrees with its current flag; unlike
        /// SetIpv6Enable, it does not assign Ipv6Enabled before rebinding.
        /// </summary>
        public bool CheckRebind()
        {
            if (CheckIPEnvChange())
            {
                client.BindSocket(false);
                return true;
            }

            return false;
        }

        public bool CheckIPEnvChange()
        {
            var newValue = client.CheckIpv6Enabled();
            if (newValue != client.Ipv6Enabled)
            {
                DBG.LogWarning("[CheckRebind] Ipv6Enabled Changed. old : " + client.Ipv6Enabled + " new : " +
                               newValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the peer isn't started or Lidgren refuses the connect. The hail
        /// carries introMsg and then devToken, so the server must read them in that order. The
        /// returned connection's Tag holds the PeerBase that sending and dispatch code read later.
        /// </summary>
        public NetConnection ConnectToServer(INetListener listener, string devToken, string ip, int port,
            string introMsg = "hi there")
        {
            if (client == null)
            {
                return null;
            }

            // Snapshot taken here so that Update reacts only to reachability changes that happen
            // after this connect.
            oldReachability = Application.internetReachability;

            // Must run before the methodTypeDic lookup below, which indexes by listener type and
            // needs the entry this call creates.
            NetMethod.CollectMethodInfo(listener.GetType());
            var outMsg = client.CreateMessage();
            outMsg.Write(introMsg);
            outMsg.Write(devToken);
            var conn = client.Connect(ip, port, outMsg);

            if (conn == null)
            {
                return null;
            }

            var peer = PeerBase.GetOne();
            peer.listener = listener;
            peer.connection = conn;
            peer.methodDic = NetMethod.methodTypeDic[listener.GetType()];
            // Lets handler coroutines started through the PeerBase run on this component.
            peer.mbForCoroutine = this;
            conn.Tag = peer;
            return conn;
        }

        public void Update()
        {
            if (client == null) //Not started
            {
                return;
            }

            var currentReachability = Application.internetReachability;
            if (oldReachability != currentReachability)
            {
                // Only a change to a reachable state asks for three connect-glue retries; dropping
                // to NotReachable just records the new value.
                if (currentReachability != NetworkReachability.NotReachable)
                {
                    client.SetRetryConnectGlue(3);
                }

                oldReachability = currentReachability;
            }

            NetIncomingMessage msg;
            var hasError = false;
            // Drains every queued message this frame. A throwing handler is logged and the loop
            // goes on, and each message is recycled either way, so handlers must not keep msg past
            // their return.
            while ((msg = client.ReadMessage()) != null)
            {
                try
                {
                    OnMessage(msg);
                }
                catch (Exception e)
                {
                    DBG.LogException(e);
                    hasError = true;
                }

                client.Recycle(msg);
            }

            if (hasError)
            {
                DBG.LogWarning("[ClientPeer]update finished with error.");
            }
        }

        /// <summary>
        /// Disconnects each connection and then runs Update once more to process whatever is
        /// already queued while the component still exists.
        /// </summary>
        private void OnDisable()
        {
            if (client == null)
            {
                return;
            }

            foreach (var conn in client.Connections)
            {
                conn.Disconnect("701");
            }

            Update();
        }

        private void OnMessage(NetIncomingMessage msg)
        {
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.StatusChanged:
                    var status = (NetConnectionStatus) msg.ReadByte();
                    switch (status)
                    {
                        case NetConnectionStatus.Connected:
                            // The server's hail string plus a constant suffix becomes this
                            // connection's AES key; it is set before OnConnected so the listener
                            // can send encrypted messages right away.
                            var salt = msg.SenderConnection.RemoteHailMessage.ReadString();
                            var peer = msg.SenderConnection.Tag as PeerBase;
                            peer.encryption = new NetAESEncryption(msg.SenderConnection.Peer, salt + "Salt");
                            peer.listener.OnConnected();

                            break;
                        case NetConnectionStatus.Disconnected:
                            // ResponseBase is told first, and only then is the listener given the
                            // reason string. The Tag is cleared and the PeerBase returned to the
                            // pool, so later traffic on this connection finds no peer.
                            ResponseBase.HandleOPRDisconnectError(msg.SenderConnection);
                            var disconnectedPeer = msg.SenderConnection.Tag as PeerBase;
                            if (disconnectedPeer != null)
                            {
                                disconnectedPeer.listener.OnDisconnected(msg.ReadString());
                                msg.SenderConnection.Tag = null;
                                PeerBase.Recycle(disconnectedPeer);
                            }

                            break;
                    }

                    break;
                case NetIncomingMessageType.Data:
                    NetMessageHandler.HandleIncommingMessage(msg, msg.SenderConnection.Tag as PeerBase);
                    break;
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.ErrorMessage:
                    DBG.Log(msg.ReadString());
                    break;
                default:
                    DBG.Log(msg.ToString());
                    break;
            }
        }

        public void SetRetryConnectGlue(byte cnt)
        {
            client.SetRetryConnectGlue(cnt);
        }

        /// <summary>
        /// Cancellation flag shared with the pause-time thread: a resume sets Disposed, and the
        /// thread checks it only after its sleep.
        /// </summary>
        private class DisconnectToken : IDisposable
        {
            public bool Disposed { get; private set; }

            public void Dispose()
            {
                Disposed = true;
            }
        }

        private DisconnectToken m_disconnectToken;

        private void OnApplicationPause(bool pauseStatus)
        {
            DBG.Log("Pause : " + pauseStatus + Time.realtimeSinceStartup);
            if (pauseStatus)
            {
                if (UseBackgroundPingDisable)
                {
                    client.SetBackground(pauseStatus);
                }

                // Each pause starts a fresh thread with a new token, and only the token held in
                // m_disconnectToken is cancelled on resume.
                var t = new Thread(Disconnect);
                m_disconnectToken = new DisconnectToken();
                t.Start(m_disconnectToken);
            }
            else
            {
                client.SetBackground(pauseStatus);
                if (m_disconnectToken != null)
                {
                    m_disconnectToken.Dispose();
                    m_disconnectToken = null;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. An argument that isn't a DisconnectToken returns at once, and
        /// exceptions are logged so that they don't escape the thread.
        /// </summary>
        private void Disconnect(object token)
        {
            var disconnectToken = token as DisconnectToken;
            if (disconnectToken == null)
            {
                return;
            }

            try
            {
                Thread.Sleep(BackgroundDisconnectTimeout);
                if (client != null && !disconnectToken.Disposed)
                {
                    foreach (var connection in client.Connections)
                    {
                        connection.Disconnect("702");
                    }
                }
            }
            catch (Exception e)
            {
                DBG.LogException(e);
            }
        }
    }
}
