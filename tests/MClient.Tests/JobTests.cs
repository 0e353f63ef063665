/*
 * Drives the client library end to end against the MServer Server on a loopback port. Each test
 * gets a fresh server and Recording. Every line the server receives is added to the same Recording
 * as "server <line>", next to the client's callbacks. The tests then wait for entries and check
 * their order with Expect and InOrder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MClient;
using MServer;
using Xunit;

namespace MClient.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, each through MClientHandler, SocketClient and
    /// MemoryMessageStore against the stand-in server on a loopback port.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The Server constructor keeps only the lines of this file that split into three words:
        /// type, key and text.
        /// </summary>
        private static readonly string InventoryFile = Path.Combine(AppContext.BaseDirectory, "inventory.txt");
        /// <summary>
        /// This field is not readonly because the connection-loss test replaces a stopped server
        /// with a new one on the same port, and Dispose must then stop the new one.
        /// </summary>
        private Server server = new Server(InventoryFile);
        private readonly int port;
        private readonly Recording rec = new Recording();

        public JobTests()
        {
            // Port 0 lets the listener pick a free port. Every client below connects to the port
            // it returns.
            port = server.Start(0);
            server.LineReceived += line => rec.Add("server " + line);
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// The handler as a user builds it, with its own store unless one is given.
        /// </summary>
        internal static MClientHandler Handler(string name, SocketClient connection, MClientCallback callback, MemoryMessageStore store = null)
        {
            MClientHandler handler = new MClientHandler(name, connection, "ASCII", callback);
            handler.SetBroadcastMessageStore(store ?? new MemoryMessageStore());
            return handler;
        }

        private MClientHandler Client(string name, MClientCallback callback, bool persistent = false, MemoryMessageStore store = null)
        {
            return Handler(name, new SocketClient("127.0.0.1", port.ToString(), persistent), callback, store);
        }

        private MClientHandler LoggedIn(string name, Recording callback, bool persistent = false, MemoryMessageStore store = null)
        {
            MClientHandler handler = Client(name, callback, persistent, store);
            handler.connect();
            // The tests treat this status as the end of login, so tests that call LoggedIn start
            // only after the handler is fully logged in.
            callback.Expect("status startProcessResend.:Started.");
            return handler;
        }

        /// <summary>
        /// Lines are handled one after another, so once the reply to this message is seen, every
        /// line before it has been handled in full.
        /// </summary>
        private void Sync(MClientHandler handler, string mark)
        {
            handler.sendMessage(mark);
            // The server answers M only to the client that sent it. Lines are handled in order, so
            // this reply marks that all earlier lines from the server have been handled.
            rec.Expect("status Message.:M OK " + mark);
        }

        [Fact]
        public void ConnectLogsInAndStartsTheResendThread()
        {
            LoggedIn("alice", rec);
            // The 1 in the login line is the store's next position. With an empty store, the
            // server's "L OK 1" sends nothing back.
            rec.InOrder("server L alice 1 ASCII", "loggedIn", "status NextSequence.:1", "status ResendProcess.:Started");
        }

        [Fact]
        public void ConnectedComesBeforeLogInAndDisconnectedAfterClose()
        {
            SocketClient connection = new SocketClient("127.0.0.1", port.ToString(), false);
            Handler("alice", connection, rec).connect();
            rec.InOrder("connected", "loggedIn");
            connection.Disconnect();
            rec.Expect("disconnected");
            // A second "disconnected" within one second would mean the close was reported twice.
            Assert.Equal(-1, rec.WaitFor("disconnected", 2, 1000));
        }

        [Fact]
        public void InventoryDeliversEachTypeInOrderThenWalksMTUP()
        {
            LoggedIn("alice", rec).InventoryRequest("S");
            // Five completions are expected: S, then M, T, U and P, which the handler requests by
            // itself after S, as the server lines show.
            rec.Expect("onInventoryComplete", 5);
            rec.InOrder("onInventory 1 IBM", "onInventory 2 MSFT", "onInventory 3 ORCL", "onInventoryComplete",
                        "server I 1 M", "server I 1 T", "server I 1 U", "server I 1 P");
        }

        [Fact]
        public void BroadcastIsHeldDuringTheWalkThenArrivesLiveAndIsStored()
        {
            MemoryMessageStore store = new MemoryMessageStore();
            MClientHandler alice = LoggedIn("alice", rec, store: store);
            alice.broadcast("held one");
            rec.Expect("status Raw.:B OK 1");
            alice.InventoryRequest("S");
            // Broadcast 1 reached the server before the inventory request, yet its callback must
            // come only after the second type has completed.
            Assert.True(rec.Expect("onInventoryComplete", 2) < rec.Expect("messageReceived 1 held one"));
            rec.Expect("onInventoryComplete", 5);

            // The server sends every broadcast to each logged-in client, so bob's broadcast
            // reaches alice as number 2.
            LoggedIn("bob", new Recording()).broadcast("live one");
            rec.Expect("messageReceived 2 live one");
            // The store is read only after the sync, so broadcast 2 has surely been written.
            Sync(alice, "synced");
            Assert.Equal("held one", store.getMessage(1));
            Assert.Equal("live one", store.getMessage(2));
        }

        [Fact]
        public void GapInLiveBroadcastsIsResentAndStoredWithoutError()
        {
            Recording bobRec = new Recording();
            MClientHandler bob = LoggedIn("bob", bobRec);
            foreach (string text in new[] { "one", "two", "three", "four" })
                bob.broadcast(text);
            // The server numbers and sends each broadcast under one lock, so bob's "B OK 4" shows
            // that all four are held.
            bobRec.Expect("status Raw.:B OK 4");

            // alice stored 1 and 2 in an earlier session.
            MemoryMessageStore store = new MemoryMessageStore();
            store.setMessage(1, "one");
            store.setMessage(2, "two");
            MClientHandler alice = LoggedIn("alice", rec, store: store);
            // With 1 and 2 stored, login asks from 3, and the server sends 3 and 4 right after its
            // "L OK 5".
            rec.Expect("server L alice 3 ASCII");
            alice.InventoryRequest("S");
            rec.Expect("onInventoryComplete", 5);

            // Writing 2 again sets the store's end back to 2, as if 3 and 4 had been lost.
            store.setMessage(2, "two");
            bob.broadcast("five");
            // The store now expects 3, but live broadcast 5 arrives. The handler asks for 3 to 5,
            // and the server sends 3, 4 and 5 again.
            rec.Expect("server R 3 5");
            // The second delivery of 5 is the resent copy, after the live one.
            rec.Expect("messageReceived 5 five", 2);
            Sync(alice, "synced");
            Assert.Equal(new[] { "one", "two", "three", "four", "five" }, Enumerable.Range(1, 5).Select(store.getMessage));
            Assert.Empty(rec.Entries("error"));
        }

        [Fact]
        public void SendMessageShowsTheServerReply()
        {
            LoggedIn("alice", rec).sendMessage("hello there");
            rec.Expect("status Message.:M OK hello there");
        }

        [Fact]
        public void HeartbeatIsSentAndAnswered()
        {
            MClientHandler alice = Client("alice", rec);
            // With Heartbeat set to 0 before connect, the test expects a heartbeat right after
            // login. The server answers "H" only if a number follows it.
            alice.Heartbeat = 0;
            alice.connect();
            rec.InOrder("loggedIn", "server H ", "get_heartbeat");
        }

        [Fact]
        public void BroadcastBeforeConnectIsSentAfterLogIn()
        {
            MClientHandler alice = Client("alice", rec);
            alice.broadcast("early");
            alice.connect();
            rec.InOrder("server L alice", "server B early", "status Raw.:B OK 1");
        }

        [Fact]
        public void ServerErrorReachesErrorCallback()
        {
            // An empty type leaves no word after the sequence. The server's SendInventory throws,
            // and Reply sends "I ERR no inventory type", which should reach error.
            LoggedIn("alice", rec).InventoryRequest("");
            rec.Expect("error no inventory type");
        }

        /// <summary>
        /// Holds quit() after it sends Q until the server's close that follows Q OK has reached
        /// the client, so that the close is seen before quit() closes the connection itself.
        /// </summary>
        private class ServerClosesFirst : Recording
        {
            public override void status(string message)
            {
                base.status(message);
                if (message == "Send.:RAW.:Q")
                    Expect("status Connection.:Status.:Connection reset");
            }
        }

        [Fact]
        public void QuitSendsQAndAPersistentClientStaysDisconnected()
        {
            Recording alice = new ServerClosesFirst();
            LoggedIn("alice", alice, persistent: true).quit();
            rec.Expect("server Q");
            alice.InOrder("status ResendProcess.:End.", "loggedOut", "disconnected");
            // A second loggedIn within 2.5 seconds would mean the persistent client reconnected
            // after quit.
            Assert.Equal(-1, alice.WaitFor("loggedIn", 2, 2500));
        }

        /// <summary>
        /// Records the depth of the stack at each failed connect, to show whether retries nest.
        /// </summary>
        private class RetryDepths : Recording
        {
            public override void status(string message)
            {
                base.status(message);
                // If each retry were called from inside the failed one before, the frame count
                // would grow from retry to retry.
                if (message.Contains("Connection failed"))
                    Add("depth " + new StackTrace().FrameCount);
            }
        }

        [Fact]
        public void ConnectionLossClosesAPlainClientAndAPersistentOneLogsInAgain()
        {
            Recording persistentRec = new RetryDepths();
            LoggedIn("alice", rec);
            MClientHandler bob = LoggedIn("bob", persistentRec, persistent: true);

            // Stop closes both client connections at once.
            server.Stop();
            rec.Expect("disconnected");
            persistentRec.Expect("disconnected");
            // Each retry while the server is down starts afresh, not inside the one before.
            persistentRec.Expect("depth", 3);
            // The second and third depths are compared.
            Assert.Equal(persistentRec.Entries("depth")[1], persistentRec.Entries("depth")[2]);
            server = new Server(InventoryFile);
            // The new server's lines are not recorded, because LineReceived is not subscribed
            // again.
            server.Start(port);
            persistentRec.Expect("loggedIn", 2);
            Assert.Single(rec.Entries("disconnected"));
            // Quitting bob stops its retries before Dispose stops the new server.
            bob.quit();
        }

        [Fact]
        public void BadAddressIsReported()
        {
            // An empty port should fail before any connection is tried.
            SocketClient noPort = new SocketClient("127.0.0.1", "", false);
            Handler("alice", noPort, rec).connect();
            rec.Expect("status Connection.:Status.:IP Address and Port Number are required");
            Assert.False(noPort.isConnected());

            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string closedPort = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            // The port was free a moment ago and nothing listens on it now, so the connect is
            // refused.
            closed.Stop();
            Handler("bob", new SocketClient("127.0.0.1", closedPort, false), rec).connect();
            rec.Expect("status Connection.:Status.:\nConnection failed, is the server running?");
        }
    }
}
