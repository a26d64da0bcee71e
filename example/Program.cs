// The start: plays Unity's part (a GameObject with ClientPeer, the frame loop) and a game script's, against a game
// server such as stubs/EchoServer. Usage: Example <host> <port> <text>
using System;
using System.Collections;
using System.Threading;
using Lidgren.Network;
using Locus.NetMessage;
using UnityEngine;

namespace Example
{
    public class Game : INetListener
    {
        public ClientPeer client;
        public NetConnection connection;
        public string text;
        public bool done;

        public void OnConnected()
        {
            Console.WriteLine("Connected");
            // Play sends on connection, so it is started only once the link is up; StartCoroutine
            // runs it at once up to its first yield, so the RPC and the OPR request both go out
            // inside this call.
            client.StartCoroutine(Play());
        }

        public void OnDisconnected(string reason)
        {
            Console.WriteLine("Disconnected: " + reason);
            done = true;
        }

        [LidRPC]
        public void Say(string words, int count)
        {
            Console.WriteLine("RPC Say(" + words + ", " + count + ")");
        }

        [LidRPC]
        public string Shout(string words)
        {
            return words.ToUpperInvariant() + "!";
        }

        private IEnumerator Play()
        {
            connection.SendRPC("Say", text, text.Length);
            var answer = connection.SendOPREncrypted<string>("Shout", text);
            yield return answer.WaitUntilDone();
            // The raw return code is cast to OPRErrorCode so that its name prints rather than a
            // bare number.
            Console.WriteLine("OPR Shout: " + (OPRErrorCode) answer.ReturnCode + " " + answer.Result);
            connection.Disconnect();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var client = new GameObject("Network").AddComponent<ClientPeer>();
            client.StartPeer();
            // Fewer than three arguments throw IndexOutOfRangeException here, and a port that is
            // not a number makes int.Parse throw FormatException on the next line.
            var game = new Game { client = client, text = args[2] };
            game.connection = client.ConnectToServer(game, "dev-token", args[0], int.Parse(args[1]));
            // Only OnDisconnected ends this loop; each pass plays one frame and then sleeps 10 ms,
            // so frames come at most about 100 times a second.
            while (!game.done)
            {
                EngineLoop.PlayFrame();
                Thread.Sleep(10);
            }
        }
    }
}
