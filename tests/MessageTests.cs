/*
 * Checks that RPCs and OPRs reach the listener's LidRPC methods and come back answered. The echo
 * server returns each data message to its sender, decrypting and re-encrypting with the key it set
 * at approval, so the client's own listener runs every call it sends. Tests cover plain and
 * encrypted calls, coroutine methods, errors, timeouts and serializers.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using Xunit;

namespace Locus.NetMessage.Tests
{
    public class MessageTests
    {
        [Fact]
        public void OprIsAnsweredFromTheReturnValue()
        {
            // Measure returns a Stats, so its reflection serializer is registered before the call.
            NetSerializers.AddSerializerWithReflection<Stats>();
            var (_, listener, conn) = Net.Connect();

            // Measure(3) gives Hp = 3 * 10 = 30 and Name "level 3", read here as the second and
            // third of three results.
            var stats = Net.Answered(conn.SendOPR<bool, int, string>("Measure", 3));
            Assert.True(stats.IsSucceeded);
            Assert.True(stats.Result1);
            Assert.Equal(30, stats.Result2);
            Assert.Equal("level 3", stats.Result3);

            // Note returns nothing, yet the call must still succeed, and "void" + 1 shows up in
            // heard.
            Assert.True(Net.Answered(conn.SendOPR<object, object, object>("Note", "void", 1)).IsSucceeded);
            Assert.Equal(new[] { "void1" }, listener.heard);
        }

        [Fact]
        public void EncryptedOprIsAnsweredWithOneOrFiveResults()
        {
            var (_, _, conn) = Net.Connect();

            Assert.Equal("hello you", Net.Answered(conn.SendOPREncrypted<string>("Greet", "you")).Result);

            // Five fills its Reply with 21, 21 * 2L = 42, "five", true and 0.5.
            var five = Net.Answered(conn.SendOPREncrypted<int, long, string, bool, double>("Five", 21));
            Assert.True(five.IsSucceeded);
            Assert.Equal(21, five.Result1);
            Assert.Equal(42L, five.Result2);
            Assert.Equal("five", five.Result3);
            Assert.True(five.Result4);
            Assert.Equal(0.5, five.Result5);
        }

        [Fact]
        public void CoroutineOprIsAnsweredWhenItEnds()
        {
            var (_, listener, conn) = Net.Connect();
            var started = UnityEngine.Time.realtimeSinceStartup;

            var slept = Net.Answered(conn.SendOPREncrypted<string>("Slow", 0.3f));
            Assert.Equal("slept", slept.Result);
            // Slow yields each frame until its end time, so the answer cannot come before 0.3
            // seconds have passed.
            Assert.True(UnityEngine.Time.realtimeSinceStartup - started >= 0.3f);

            Assert.True(Net.Answered(conn.SendOPREncrypted<object>("NoteLater", "reply")).IsSucceeded);
            Assert.Equal(new[] { "later reply" }, listener.heard);
        }

        [Fact]
        public void UnknownOprAnswersServerError()
        {
            var (_, _, conn) = Net.Connect();

            var missing = Net.Answered(conn.SendOPREncrypted<int>("Missing"));
            // No LidRPC method is named Missing, and the answer carries ServerError instead.
            Assert.Equal((sbyte) OPRErrorCode.ServerError, missing.ReturnCode);
            Assert.False(missing.IsSucceeded);
        }

        [Fact]
        public void RpcsReachTheListener()
        {
            var (_, listener, conn) = Net.Connect();

            var output = Net.Captured(() =>
            {
                // Nobody has no listener method; it adds nothing to heard and prints "Method not
                // found".
                conn.SendRPC("Nobody");
                conn.SendRPC("Note", "a", 1);
                conn.SendRPC(NetDeliveryMethod.Unreliable, 1, "Note", "b", 2);
                conn.SendRPCEncrypted("Note", "c", 3);
                conn.SendRPC("NoteLater", "d");
                // NoteLater adds its entry a frame after the others, so waiting for four entries
                // covers it.
                Net.Until(() => listener.heard.Count == 4);
            });
            Assert.Equal(new[] { "a1", "b2", "c3", "later d" }, listener.heard);
            Assert.Contains("Method not found", output);
        }

        [Fact]
        public void WaitUntilDoneEndsInTimeOutOrDisconnected()
        {
            var (_, _, conn) = Net.Connect();

            var slow = conn.SendOPREncrypted<string>("Slow", 0.5f);
            // Waiting only 0.2 seconds on a 0.5-second Slow ends the response with TimeOut.
            slow.WaitUntilDone(0.2f);
            Assert.Equal((sbyte) OPRErrorCode.TimeOut, Net.Answered(slow).ReturnCode);
            // Frames then play until the response reports success, up to five seconds, so Slow has
            // finished before the next call.
            Net.Until(() => slow.IsSucceeded);

            var dropped = conn.SendOPREncrypted<string>("Greet", "anyone");
            dropped.WaitUntilDone();
            // The connection drops before any frame lets the echo come back, so the waiting
            // response ends as Disconnected.
            conn.Disconnect();
            Assert.Equal((sbyte) OPRErrorCode.Disconnected, Net.Answered(dropped).ReturnCode);
        }

        [Fact]
        public void ValuesTravelThroughTheirSerializers()
        {
            // The reader takes Id then Name, the same order the writer puts them in.
            NetSerializers.AddSerializer(msg => new Item { Id = msg.ReadInt32(), Name = msg.ReadString() },
                (item, msg) =>
                {
                    msg.Write(item.Id);
                    msg.Write(item.Name);
                });
            NetSerializers.AddSerializerWithReflection<Holder>();
            NetSerializers.AddSerializerWithReflection<Point>();
            var (_, listener, conn) = Net.Connect();

            // Only Item, Holder and Point are registered here; the list, enum and dictionaries are
            // expected to travel without a registration in this test.
            conn.SendRPC("Values", new Item { Id = 1, Name = "sword" },
                new List<Item> { new Item { Id = 2, Name = "shield" } },
                new Holder { Item = new SpecialItem { Id = 3, Name = "ring" }, Label = "box" },
                new Point { X = 4, Y = 5 }, Color.Blue,
                new Dictionary<string, int> { { "a", 1 }, { "b", 2 } },
                new Dictionary<Color, string> { { Color.Green, "g" } });
            Net.Until(() => listener.values != null);

            Assert.Equal("sword", ((Item) listener.values[0]).Name);
            var items = (List<Item>) listener.values[1];
            Assert.Equal(2, Assert.Single(items).Id);
            var holder = (Holder) listener.values[2];
            // Numbers was left null and must stay null; Item went out as a SpecialItem and only
            // its Name is checked.
            Assert.Null(holder.Numbers);
            Assert.Equal("ring", holder.Item.Name);
            Assert.Equal("box", holder.Label);
            Assert.Equal(new Point { X = 4, Y = 5 }, listener.values[3]);
            Assert.Equal(Color.Blue, listener.values[4]);
            Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, listener.values[5]);
            Assert.Equal(new Dictionary<Color, string> { { Color.Green, "g" } }, listener.values[6]);
        }

        [Fact]
        public void ElementCountBeyondTheMessageIsRefused()
        {
            var (_, listener, conn) = Net.Connect();

            var output = Net.Captured(() =>
            {
                // Numbers takes a List<int>, but this call sends a bool and the int 1000; the
                // receiver is expected to refuse an element count of 1000 the message cannot hold.
                conn.SendRPC("Numbers", true, 1000);
                // This later call must still arrive after the refused one.
                conn.SendRPC("Note", "after", 1);
                Net.Until(() => listener.heard.Count == 1);
            });
            Assert.Contains("NetException: Element count 1000 exceeds remaining message data", output);
            Assert.Null(listener.values);
        }

        [Fact]
        public void OverloadedRpcNamesAreRefused()
        {
            var client = Net.NewClient();
            // Two LidRPC methods named Hit on one listener make ConnectToServer throw with
            // "collision" in the message.
            var error = Assert.Throws<Exception>(() =>
                client.ConnectToServer(new Overloaded(), "token", Net.Host, Net.ServerPort));
            Assert.Contains("collision", error.Message);
        }
    }
}
