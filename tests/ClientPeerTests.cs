/*
 * Checks ClientPeer's connection life cycle against the in-process echo server: the statuses a
 * connection passes through, the reason strings the listener receives, what pausing, disabling and
 * reachability changes do to a live connection, and switching between IPv4 and IPv6. Net.Until
 * never fails by itself, so the asserts after it are what catch a condition that never came true
 * in time.
 */
using System.Net.Sockets;
using Lidgren.Network;
using UnityEngine;
using Xunit;

namespace Locus.NetMessage.Tests
{
    public class ClientPeerTests
    {
        [Fact]
        public void ConnectionGoesThroughItsStatuses()
        {
            var client = Net.NewClient();
            var listener = new Listener();
            // No frame has been played yet, so the connection is still in InitiatedConnect.
            var conn = client.ConnectToServer(listener, "token", Net.Host, Net.ServerPort);
            Assert.Equal(NetConnectionStatus.InitiatedConnect, conn.GetStatus());

            Net.Until(() => listener.connected);
            Assert.True(conn.IsConnected());
            Assert.Equal(NetConnectionStatus.Connected, conn.GetStatus());

            conn.Disconnect();
            Net.Until(() => listener.reason != null);
            // A disconnect asked for by the client reaches the listener as the reason "0".
            Assert.Equal("0", listener.reason);
            Assert.False(conn.IsConnected());
            Assert.Equal(NetConnectionStatus.Disconnected, conn.GetStatus());
            // GetStatus is called on a null reference here, and the test expects None rather than
            // an exception.
            Assert.Equal(NetConnectionStatus.None, ((NetConnection) null).GetStatus());
        }

        [Fact]
        public void ConnectingWhereNothingAnswersEndsWithAReason()
        {
            // A bound UDP socket that never replies gives a port where no handshake is answered.
            using var silent = new UdpClient(0);
            // One handshake attempt lets the connect give up within Until's default five seconds.
            var client = Net.NewClient(new NetPeerConfiguration("MyApp") { MaximumHandshakeAttempts = 1 });
            var listener = new Listener();
            client.ConnectToServer(listener, "token", Net.Host, ((System.Net.IPEndPoint) silent.Client.LocalEndPoint).Port);

            Net.Until(() => listener.reason != null);
            Assert.False(listener.connected);
            Assert.Contains("no response", listener.reason);
        }

        [Fact]
        public void ConnectBeforeStartPeerReturnsNull()
        {
            var client = new GameObject("Network").AddComponent<ClientPeer>();
            // StartPeer is never called, and the test expects ConnectToServer to return null
            // rather than throw.
            Assert.Null(client.ConnectToServer(new Listener(), "token", Net.Host, Net.ServerPort));
        }

        [Fact]
        public void OnDisableDisconnectsWithinTheCall()
        {
            var (client, listener, _) = Net.Connect();
            // SendMessage invokes OnDisable by reflection at once and no frame is played before
            // the assert, so the reason "701" must reach the listener during that call.
            client.gameObject.SendMessage("OnDisable");
            Assert.Equal("701", listener.reason);
        }

        [Fact]
        public void PauseDisconnectsAfterTheBackgroundTimeoutUnlessResumed()
        {
            var (client, listener, _) = Net.Connect();
            client.BackgroundDisconnectTimeout = 100;
            client.gameObject.SendMessage("OnApplicationPause", true);
            Net.Until(() => listener.reason != null);
            Assert.Equal("702", listener.reason);

            var (resumed, stays, conn) = Net.Connect();
            resumed.UseBackgroundPingDisable = true;
            resumed.BackgroundDisconnectTimeout = 300;
            resumed.gameObject.SendMessage("OnApplicationPause", true);
            // Resuming right after pausing must keep the connection: 0.6 seconds of frames pass
            // with no reason, and the greeting is still answered.
            resumed.gameObject.SendMessage("OnApplicationPause", false);
            Net.Until(() => stays.reason != null, 0.6);
            Assert.Null(stays.reason);
            Assert.Equal("hello again", Net.Answered(conn.SendOPREncrypted<string>("Greet", "again")).Result);
        }

        [Fact]
        public void ReachabilityComingBackSendsTheGlueAgain()
        {
            var config = new NetPeerConfiguration("MyApp");
            var (client, _, conn) = Net.Connect(config);
            try
            {
                Application.internetReachability = NetworkReachability.NotReachable;
                // A condition that never holds makes Until play frames for the full 0.1 seconds
                // while the network reads as not reachable.
                Net.Until(() => false, 0.1);
                config.SendConnectionGlue = false; // the address changes while the network is down: its glue is lost
                Assert.True(client.SetIpv6Enable(true));
                Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
                Net.Until(() => false, 1.1);
            }
            finally
            {
                // internetReachability is static and read by every later test, so it is put back
                // even when an assert fails.
                Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            }

            Assert.Equal("hello glue", Net.Answered(conn.SendOPREncrypted<string>("Greet", "glue")).Result);
        }

        [Fact]
        public void RebindingKeepsTheConnectionAnswering()
        {
            var (client, _, conn) = Net.Connect();
            var ipv6Only = new NetPeer(new NetPeerConfiguration("MyApp")).CheckIpv6Enabled();

            // The first switch away from the fresh peer's setting reports true; repeating the same
            // value reports false.
            Assert.True(client.SetIpv6Enable(!ipv6Only));
            Assert.False(client.SetIpv6Enable(!ipv6Only));
            Assert.Equal("hello v6", Net.Answered(conn.SendOPREncrypted<string>("Greet", "v6")).Result);

            // Right after a switch both checks are expected to report a change; after switching
            // back, neither is.
            Assert.True(client.CheckIPEnvChange());
            Assert.True(client.CheckRebind());
            Assert.Equal("hello again", Net.Answered(conn.SendOPREncrypted<string>("Greet", "again")).Result);

            Assert.True(client.SetIpv6Enable(ipv6Only));
            Assert.False(client.CheckIPEnvChange());
            Assert.False(client.CheckRebind());
            Assert.Equal("hello v4", Net.Answered(conn.SendOPREncrypted<string>("Greet", "v4")).Result);
        }

        [Fact]
        public void DebugLogPrintsOnlyWhileEnabled()
        {
            var output = Net.Captured(() =>
            {
                // With debug output off, Log from DBG and NetDebug stays silent, while warnings
                // and errors print anyway.
                DBG.bDebugEnable = false;
                DBG.Log("quiet");
                NetDebug.Log("hushed");
                DBG.LogWarning("warned");
                DBG.LogError("failed");
                DBG.bDebugEnable = true;
                DBG.Log("loud");
            });
            Assert.DoesNotContain("quiet", output);
            Assert.DoesNotContain("hushed", output);
            Assert.Contains("warned", output);
            Assert.Contains("failed", output);
            Assert.Contains("loud", output);
        }
    }
}
