// Stand-in for the Lidgren.Network fork that Locus.NetMessage is written against (no registry serves it):
// a small working replacement over UDP, with only the members that src/, the echo server and the example call.
// Every packet is [PacketType][connection id][encrypted flag][body]; delivery methods and channels are not told apart.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lidgren.Network
{
    public class NetPeerConfiguration
    {
        /// <summary>
        /// The app identifier is dropped in this stub, unlike Lidgren, which sends it in the
        /// handshake and refuses a peer whose identifier differs.
        /// </summary>
        public NetPeerConfiguration(string appIdentifier)
        {
        }

        public int Port { get; set; }
        public int MaximumHandshakeAttempts { get; set; } = 5;
        public float ConnectionTimeout { get; set; } = 25f;
        public bool AcceptIncomingConnections { get; set; }
        public bool SendConnectionGlue { get; set; }
    }

    internal enum PacketType : byte
    {
        Connect,
        Approve,
        Data,
        Disconnect,
        Ping,
        Glue
    }

    public class NetPeer
    {
        internal readonly object m_lock = new object();
        internal readonly List<NetConnection> m_connections = new List<NetConnection>();
        private readonly Queue<NetIncomingMessage> m_received = new Queue<NetIncomingMessage>();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private readonly byte[] m_receiveBuffer = new byte[65536];
        private Socket m_socket;
        private bool m_background;
        private byte m_retryGlue;
        private double m_nextPing;

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
        }

        public NetPeerConfiguration Configuration { get; }
        public bool Ipv6Enabled { get; set; }
        public int Port { get; private set; }
        internal double Now => m_clock.Elapsed.TotalSeconds;

        public List<NetConnection> Connections
        {
            get { lock (m_lock) return new List<NetConnection>(m_connections); }
        }

        /// <summary>
        /// No network thread is started in this stub, unlike Lidgren, which runs its loop on a
        /// thread of its own; here the socket is read and handshakes, pings and timeouts happen
        /// only inside ReadMessage.
        /// </summary>
        public void Start()
        {
            BindSocket(false);
        }

        // Binds a new socket on config.Port: IPv4, or dual-mode IPv6 when Ipv6Enabled; with SendConnectionGlue the
        // remotes are told the new address.
        public void BindSocket(bool reBind)
        {
            lock (m_lock)
            {
                m_socket?.Close();
                m_socket = Ipv6Enabled
                    ? new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true }
                    : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socket.Bind(new IPEndPoint(Ipv6Enabled ? IPAddress.IPv6Any : IPAddress.Any, Configuration.Port));
                Port = ((IPEndPoint) m_socket.LocalEndPoint).Port;
                if (Configuration.SendConnectionGlue)
                {
                    m_connections.ForEach(c => c.Send(PacketType.Glue));
                }
            }
        }

        // True where the machine's network is IPv6 only.
        public bool CheckIpv6Enabled()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).ToList();
            return addresses.Count > 0 && addresses.All(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
        }

        public void SetBackground(bool background)
        {
            m_background = background;
        }

        public void SetRetryConnectGlue(byte count)
        {
            m_retryGlue = count;
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        // Nothing is pooled here: the garbage collector takes the message back.
        public void Recycle(NetIncomingMessage msg)
        {
        }

        public NetConnection Connect(string host, int port, NetOutgoingMessage hailMessage)
        {
            var address = Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            var conn = new NetConnection(this, new IPEndPoint(address, port), System.Random.Shared.Next(), hailMessage);
            lock (m_lock) m_connections.Add(conn);
            return conn;
        }

        // Takes in what arrived, sends handshakes, pings and glue that are due, then hands out one queued message.
        public NetIncomingMessage ReadMessage()
        {
            lock (m_lock)
            {
                while (m_socket.Available > 0)
                {
                    EndPoint sender = new IPEndPoint(Ipv6Enabled ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    var length = m_socket.ReceiveFrom(m_receiveBuffer, ref sender);
                    var from = (IPEndPoint) sender;
                    if (from.Address.IsIPv4MappedToIPv6)
                    {
                        from = new IPEndPoint(from.Address.MapToIPv4(), from.Port);
                    }

                    Receive(from, new BinaryReader(new MemoryStream(m_receiveBuffer, 0, length)));
                }

                Heartbeat();
                return m_received.Count > 0 ? m_received.Dequeue() : null;
            }
        }

        private void Receive(IPEndPoint from, BinaryReader packet)
        {
            var type = (PacketType) packet.ReadByte();
            var id = packet.ReadInt32();
            var encrypted = packet.ReadBoolean();
            var body = packet.ReadBytes((int) (packet.BaseStream.Length - packet.BaseStream.Position));
            var conn = m_connections.Find(c => c.m_id == id && (type == PacketType.Glue || c.m_remote.Equals(from)));
            if (conn == null)
            {
                if (type == PacketType.Connect && Configuration.AcceptIncomingConnections)
                {
                    conn = new NetConnection(this, from, id, null);
                    m_connections.Add(conn);
                    Enqueue(NetIncomingMessageType.ConnectionApproval, conn, body);
                }

                return;
            }

            conn.m_lastHeard = Now;
            switch (type)
            {
                case PacketType.Approve when conn.Status == NetConnectionStatus.InitiatedConnect:
                    conn.RemoteHailMessage = new NetIncomingMessage(NetIncomingMessageType.Data, conn, body);
                    conn.SetStatus(NetConnectionStatus.Connected, "Connected");
                    break;
                case PacketType.Data:
                    Enqueue(NetIncomingMessageType.Data, conn, body).m_encrypted = encrypted;
                    break;
                case PacketType.Disconnect:
                    conn.SetStatus(NetConnectionStatus.Disconnected, new BinaryReader(new MemoryStream(body)).ReadString());
                    break;
                case PacketType.Glue:
                    conn.m_remote = from;
                    break;
            }
        }

        private void Heartbeat()
        {
            var now = Now;
            var ping = !m_background && now >= m_nextPing;
            if (ping)
            {
                // Pings go out once a second in this stub, where Lidgren's default ping interval
                // is four seconds.
                m_nextPing = now + 1;
            }

            var glue = ping && m_retryGlue > 0;
            if (glue)
            {
                m_retryGlue--;
            }

            foreach (var conn in m_connections.ToArray())
            {
                if (conn.Status == NetConnectionStatus.InitiatedConnect && now >= conn.m_nextHandshake)
                {
                    if (conn.m_handshakes++ == Configuration.MaximumHandshakeAttempts)
                    {
                        conn.SetStatus(NetConnectionStatus.Disconnected,
                            "Failed to establish connection - no response from remote host");
                        continue;
                    }

                    conn.Send(PacketType.Connect, conn.m_hail);
                    // Connect is resent every second in this stub, where Lidgren waits
                    // ResendHandshakeInterval, three seconds by default.
                    conn.m_nextHandshake = now + 1;
                }
                else if (conn.Status == NetConnectionStatus.Connected)
                {
                    if (now - conn.m_lastHeard > Configuration.ConnectionTimeout)
                    {
                        conn.SetStatus(NetConnectionStatus.Disconnected, "Connection timed out");
                    }
                    else if (ping)
                    {
                        conn.Send(PacketType.Ping);
                        if (glue)
                        {
                            conn.Send(PacketType.Glue);
                        }
                    }
                }
            }
        }

        internal NetIncomingMessage Enqueue(NetIncomingMessageType type, NetConnection conn, byte[] data)
        {
            var msg = new NetIncomingMessage(type, conn, data);
            m_received.Enqueue(msg);
            return msg;
        }

        internal void SendTo(byte[] packet, IPEndPoint remote)
        {
            if (Ipv6Enabled && remote.AddressFamily == AddressFamily.InterNetwork)
            {
                remote = new IPEndPoint(remote.Address.MapToIPv6(), remote.Port);
            }

            m_socket.SendTo(packet, remote);
        }
    }

    public class NetConnection
    {
        internal readonly int m_id;
        internal readonly NetOutgoingMessage m_hail;
        internal IPEndPoint m_remote;
        internal double m_lastHeard;
        internal double m_nextHandshake;
        internal int m_handshakes;

        // A hail to send makes this the connecting side, which starts with the handshake.
        internal NetConnection(NetPeer peer, IPEndPoint remote, int id, NetOutgoingMessage hail)
        {
            Peer = peer;
            m_remote = remote;
            m_id = id;
            m_hail = hail;
            m_lastHeard = peer.Now;
            Status = hail != null ? NetConnectionStatus.InitiatedConnect : NetConnectionStatus.None;
        }

        public NetPeer Peer { get; }
        public NetConnectionStatus Status { get; private set; }
        public object Tag { get; set; }
        public NetIncomingMessage RemoteHailMessage { get; internal set; }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            Send(PacketType.Data, msg);
        }

        public void Approve(NetOutgoingMessage localHail)
        {
            // The status turns Connected at once in this stub, while Lidgren waits in
            // RespondedConnect until the remote confirms the handshake.
            lock (Peer.m_lock)
            {
                Send(PacketType.Approve, localHail);
                SetStatus(NetConnectionStatus.Connected, "Connected");
            }
        }

        // Safe from any thread: both sides get Disconnected with the reason.
        public void Disconnect(string byeMessage)
        {
            // The status turns Disconnected at once in this stub, while Lidgren passes through
            // Disconnecting and reports Disconnected later from its network thread.
            lock (Peer.m_lock)
            {
                if (Status == NetConnectionStatus.Disconnected)
                {
                    return;
                }

                var bye = new NetOutgoingMessage();
                bye.Write(byeMessage);
                Send(PacketType.Disconnect, bye);
                SetStatus(NetConnectionStatus.Disconnected, byeMessage);
            }
        }

        internal void Send(PacketType type, NetOutgoingMessage body = null)
        {
            var packet = new NetOutgoingMessage();
            packet.Write((byte) type);
            packet.Write(m_id);
            packet.Write(body != null && body.m_encrypted);
            packet.Write(body != null ? body.Data : new byte[0]);
            Peer.SendTo(packet.Data, m_remote);
        }

        // Queues the StatusChanged message: the status as a byte, then the reason.
        internal void SetStatus(NetConnectionStatus status, string reason)
        {
            Status = status;
            if (status == NetConnectionStatus.Disconnected)
            {
                Peer.m_connections.Remove(this);
            }

            var msg = new NetOutgoingMessage();
            msg.Write((byte) status);
            msg.Write(reason);
            Peer.Enqueue(NetIncomingMessageType.StatusChanged, this, msg.Data);
        }
    }
}
