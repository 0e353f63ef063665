/*
 * Checks the rules the end-to-end tests rest on, without the server. It covers how
 * MemoryMessageStore numbers and replaces messages, how MCommand and MCommandUtils read codes and
 * encode messages, and how SocketClient frames lines. Where the server never sends a reply, a Peer
 * sends scripted raw bytes and reads the client's lines one at a time.
 */
using System;
using MClient;
using Xunit;

namespace MClient.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the store, the codes and wire format, line framing, and the
    /// handler's answers to replies that the stand-in never makes.
    /// </summary>
    public class PartTests
    {
        [Fact]
        public void StoreNumbersFlagsGapsAndReplaces()
        {
            MemoryMessageStore store = new MemoryMessageStore();
            Assert.Equal(1, store.addMessage("a"));
            Assert.True(store.setMessage(2, "b"));
            // Writing past the next position returns false, yet it still moves the next position
            // to 5.
            Assert.False(store.setMessage(4, "d"));
            Assert.Equal(5, store.getNextPosition());
            Assert.True(store.setMessage(2, "B"));
            Assert.Equal("B", store.getMessage(2));
            // Replacing an earlier position moves the next position back to just after it.
            Assert.Equal(3, store.getNextPosition());
        }

        [Fact]
        public void CodesAreCaseInsensitiveAndTextMayHoldSOH()
        {
            Assert.Same(MCommand.LOGIN, MCommand.getValue("l"));
            // Assert.Throws checks the exact type, so getValue must throw a plain Exception.
            Assert.Throws<Exception>(() => MCommand.getValue("X"));
            // The text's own SOH must come back whole, so the decoding splits only at the first
            // SOH.
            MMessage m = MCommandUtils.decode(MCommandUtils.encode(new MMessage(7, "a\u0001b")));
            Assert.Equal(7, m.id);
            Assert.Equal("a\u0001b", m.message);
        }

        [Fact]
        public void LinesArriveWholeAcrossReads()
        {
            using Peer peer = new Peer();
            Recording rec = new Recording();
            SocketClient client = new SocketClient("127.0.0.1", peer.Port, false);
            client.MessageReceived += line => rec.Add("line " + line);
            client.StatusChanged += status => rec.Add("status " + status);
            client.Connect();
            // The listener queues the connection, so Connect can return before Accept.
            peer.Accept();

            peer.Send("B OK 1\u0001first ha");
            // Half a line is reported as raw bytes but not delivered as a line.
            rec.Expect("status RAW.:[B OK 1");
            string longText = new string('x', 3000);
            // The "\r" is dropped from the first line. The 3000-character second line must still
            // arrive as one line.
            peer.Send("lf\r\nB OK 2\u0001" + longText + "\n");
            rec.Expect("line B OK 2");
            Assert.Equal(new[] { "line B OK 1\u0001first half", "line B OK 2\u0001" + longText }, rec.Entries("line "));
        }

        private static MClientHandler LoggedInTo(Peer peer, Recording rec)
        {
            MClientHandler handler = JobTests.Handler("carol", new SocketClient("127.0.0.1", peer.Port, false), rec);
            handler.connect();
            peer.Accept();
            Assert.Equal("L carol 1 ASCII", peer.ReadLine());
            peer.Send("L OK 1\n");
            // The peer plays the server's login: it reads "L carol 1 ASCII" and replies "L OK 1".
            rec.Expect("status startProcessResend.:Started.");
            return handler;
        }

        [Fact]
        public void RepliesReachTheirCallbacks()
        {
            using Peer peer = new Peer();
            Recording rec = new Recording();
            LoggedInTo(peer, rec);

            peer.Send("B ERR no such thing\nWORD\nX OK 1\n\r\n");
            // The blank "\r\n" line adds no error of its own.
            rec.InOrder("error no such thing", "error Not valid format.:WORD", "error Unrecognized message: [X OK 1]");
            // The client's next line is a heartbeat, so none of the bad replies made it send
            // anything.
            Assert.StartsWith("H ", peer.ReadLine());
        }

        [Fact]
        public void InventoryReordersReRequestsMissingAndCountsForceEnd()
        {
            using Peer peer = new Peer();
            Recording rec = new Recording();
            LoggedInTo(peer, rec).InventoryRequest("S");
            Assert.Equal("I 1 S", peer.ReadLine());
            peer.Send("I OK 0\u0001S a b c\n");
            // The key list (id 0) makes the client ask for every key of S.
            Assert.Equal("I 1 S a b c", peer.ReadLine());

            // 2 comes before 1, and the end comes with 1 and 3 missing.
            peer.Send("I OK 2\u0001b B\nI OK -1\u0001S\n");
            // Entry 2 came and then the end, with 1 and 3 missing, so the client repeats the
            // request.
            Assert.Equal("I 1 S a b c ", peer.ReadLine());
            // 3 is forced done, which completes the type.
            peer.Send("I OK 1\u0001a A\nI OK -2\u0001S 3\n");
            rec.InOrder("onInventory 1 a A", "onInventory 2 b B", "onInventoryComplete");
            // Entry 3 was forced done, not delivered, so only two onInventory calls are made.
            Assert.Equal(2, rec.Entries("onInventory ").Length);
            Assert.Equal("I 1 M", peer.ReadLine());

            // 2 comes before 1, so the end finds them both and completes the type.
            peer.Send("I OK 0\u0001M x y\n");
            Assert.Equal("I 1 M x y", peer.ReadLine());
            peer.Send("I OK 2\u0001y Y\nI OK 1\u0001x X\nI OK -1\u0001M\n");
            // Both entries are present at the end, so M completes and T is requested with no
            // repeat.
            Assert.Equal("I 1 T", peer.ReadLine());
            // Numbering starts again at 1 for each type.
            Assert.Equal(new[] { "onInventory 1 a A", "onInventory 2 b B", "onInventory 1 x X", "onInventory 2 y Y" }, rec.Entries("onInventory "));
        }
    }
}
