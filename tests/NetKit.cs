/*
 * Fixtures shared by the tests: a listener whose LidRPC methods record what reaches them and fill
 * in answers, value types for the serializer tests, and Net, which starts the echo server once per
 * process and drives engine frames. Net.Connect builds a client on a new GameObject, starts its
 * peer, connects and plays frames until the listener hears OnConnected. Results are read only
 * after frames have been played, since coroutines and Update calls advance only inside
 * EngineLoop.PlayFrame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lidgren.Network;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Locus.NetMessage.Tests
{
    public class Reply : ReturnResponseBase
    {
        public void Set(params object[] values)
        {
            // The values are stored as the response's results in the order given; Five passes five
            // of them, Slow one.
            returnObjArr = values;
        }
    }

    public class Item
    {
        public int Id;
        public string Name;
    }

    public class SpecialItem : Item
    {
    }

    public class Holder
    {
        [LidParam] public List<int> Numbers;
        [LidParam] public Item Item;
        [LidParam] public string Label { get; set; }
    }

    public struct Point
    {
        [LidParam] public int X;
        [LidParam] public int Y { get; set; }
    }

    public struct Stats
    {
        [LidParam] public bool Alive;
        [LidParam] public int Hp;
        [LidParam] public string Name;
    }

    public enum Color
    {
        Red,
        Green,
        Blue
    }

    public class Listener : INetListener
    {
        public bool connected;
        public string reason;
        public readonly List<string> heard = new List<string>();
        public object[] values;

        public void OnConnected()
        {
            connected = true;
        }

        public void OnDisconnected(string reason)
        {
            this.reason = reason;
        }

        [LidRPC]
        public string Greet(string name)
        {
            return "hello " + name;
        }

        [LidRPC]
        public Stats Measure(int level)
        {
            return new Stats { Alive = true, Hp = level * 10, Name = "level " + level };
        }

        [LidRPC]
        public void Five(int number, Reply reply)
        {
            reply.Set(number, number * 2L, "five", true, 0.5);
        }

        [LidRPC]
        public IEnumerator Slow(float seconds, Reply reply)
        {
            // realtimeSinceStartup comes from a stopwatch, so the wait is in real seconds whatever
            // the frame rate.
            var end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                // Yielding null waits one frame; PlayFrame steps the routine again on the next
                // one.
                yield return null;
            }

            reply.Set("slept");
        }

        [LidRPC]
        public void Note(string text, int count)
        {
            heard.Add(text + count);
        }

        [LidRPC]
        public IEnumerator NoteLater(string text)
        {
            // The single yield puts the entry into heard one frame after the call.
            yield return null;
            heard.Add("later " + text);
        }

        [LidRPC]
        public void Values(Item item, List<Item> items, Holder holder, Point point, Color color,
            Dictionary<string, int> scores, Dictionary<Color, string> names)
        {
            values = new object[] { item, items, holder, point, color, scores, names };
        }

        [LidRPC]
        public void Numbers(List<int> numbers)
        {
            values = new object[] { numbers };
        }
    }

    public class Overloaded : INetListener
    {
        public void OnConnected()
        {
        }

        public void OnDisconnected(string reason)
        {
        }

        [LidRPC]
        public void Hit(int damage)
        {
        }

        [LidRPC]
        public void Hit(string damage)
        {
        }
    }

    // The echo server runs in this process; frames are played as the engine plays them.
    internal static class Net
    {
        internal const string Host = "localhost";
        /// <summary>
        /// The static initializer starts the server once, on the first use of Net, on any free port
        /// that every test then connects to.
        /// </summary>
        internal static readonly int ServerPort = EchoServer.Program.Start(0).Port;

        internal static ClientPeer NewClient(NetPeerConfiguration config = null)
        {
            var client = new GameObject("Network").AddComponent<ClientPeer>();
            client.StartPeer(config);
            return client;
        }

        internal static (ClientPeer, Listener, NetConnection) Connect(NetPeerConfiguration config = null)
        {
            var client = NewClient(config);
            var listener = new Listener();
            var conn = client.ConnectToServer(listener, "token", Host, ServerPort);
            // Until returns on timeout without failing, so this assert catches a connect that
            // never finished.
            Until(() => listener.connected);
            Assert.True(conn.IsConnected());
            return (client, listener, conn);
        }

        /// <summary>
        /// Each pass plays one frame and sleeps a millisecond; it stops when done holds or after
        /// the given seconds, default five, without saying which.
        /// </summary>
        internal static void Until(Func<bool> done, double seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.PlayFrame();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Returns the response once IsDone holds, or after five seconds even if it never does;
        /// callers check the result code themselves.
        /// </summary>
        internal static T Answered<T>(T response) where T : ResponseBase
        {
            Until(() => response.IsDone);
            return response;
        }

        internal static string Captured(Action act)
        {
            var writer = new StringWriter();
            var console = Console.Out;
            // The echo server's thread also writes to the console, so the writer is synchronized;
            // the old output is restored even if act throws.
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                act();
            }
            finally
            {
                Console.SetOut(console);
            }

            return writer.ToString();
        }
    }
}
