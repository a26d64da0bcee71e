// Stand-in for the game server, which can't be had here: approves each connection with a hail holding a fresh
// random salt, keys AES with salt + "Salt" as ClientPeer does, and sends every data message back to its sender.
using System;
using System.Threading;
using Lidgren.Network;

namespace EchoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = Start(int.Parse(args[0]));
            Console.WriteLine("Echo server listening on port " + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Starts the server on a background thread of this process; port 0 takes any free port (server.Port).
        public static NetPeer Start(int port)
        {
            var server = new NetPeer(new NetPeerConfiguration("MyApp") { Port = port, AcceptIncomingConnections = true });
            server.Start();
            new Thread(() =>
            {
                while (true)
                {
                    NetIncomingMessage msg;
                    while ((msg = server.ReadMessage()) != null)
                    {
                        Handle(server, msg);
                    }

                    Thread.Sleep(1);
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        private static void Handle(NetPeer server, NetIncomingMessage msg)
        {
            var conn = msg.SenderConnection;
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.ConnectionApproval:
                    Console.WriteLine("Intro: " + msg.ReadString() + ", dev token: " + msg.ReadString());
                    var salt = Guid.NewGuid().ToString("N");
                    conn.Tag = new NetAESEncryption(server, salt + "Salt");
                    var hail = server.CreateMessage();
                    hail.Write(salt);
                    conn.Approve(hail);
                    break;
                case NetIncomingMessageType.StatusChanged:
                    Console.WriteLine("Status: " + (NetConnectionStatus) msg.ReadByte() + " " + msg.ReadString());
                    break;
                case NetIncomingMessageType.Data:
                    var encryption = (NetAESEncryption) conn.Tag;
                    var encrypted = msg.Decrypt(encryption);
                    var echo = server.CreateMessage();
                    echo.Write(msg.ReadBytes((int) (msg.LengthBits - msg.Position) / 8));
                    if (encrypted)
                    {
                        echo.Encrypt(encryption);
                    }

                    conn.SendMessage(echo, NetDeliveryMethod.ReliableOrdered, 0);
                    break;
            }
        }
    }
}
