using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MClient;
using Xunit;

namespace MClient.Tests
{
    /// <summary>
    /// Records each notice as one line of text, in the order it came, and lets a test wait for one.
    /// </summary>
    public class Recording : MClientCallback
    {
        private readonly List<string> entries = new List<string>();

        public void Add(string entry)
        {
            lock (entries)
            {
                entries.Add(entry);
                Monitor.PulseAll(entries);
            }
        }

        /// <summary>
        /// Index of the count-th entry that starts with prefix, waiting up to ms for it; -1 if none.
        /// </summary>
        public int WaitFor(string prefix, int count = 1, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (entries)
            {
                while (true)
                {
                    int seen = 0;
                    for (int i = 0; i < entries.Count; i++)
                        if (entries[i].StartsWith(prefix) && ++seen == count)
                            return i;
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        return -1;
                    Monitor.Wait(entries, left);
                }
            }
        }

        public int Expect(string prefix, int count = 1)
        {
            int index = WaitFor(prefix, count);
            Assert.True(index >= 0, "not seen: " + prefix);
            return index;
        }

        /// <summary>
        /// Asserts that an entry starting with each prefix is seen, in the order given.
        /// </summary>
        public void InOrder(params string[] prefixes)
        {
            int[] indexes = prefixes.Select(p => Expect(p)).ToArray();
            Assert.Equal(indexes.OrderBy(i => i), indexes);
        }

        public string[] Entries(string prefix)
        {
            lock (entries)
                return entries.Where(e => e.StartsWith(prefix)).ToArray();
        }

        public void connected() => Add("connected");
        public void loggedIn() => Add("loggedIn");
        public void loggedOut() => Add("loggedOut");
        public void get_heartbeat() => Add("get_heartbeat");
        public void disconnected() => Add("disconnected");
        public void onInventory(int sequence, string message) => Add("onInventory " + sequence + " " + message);
        public void onInventoryComplete() => Add("onInventoryComplete");
        public void messageReceived(int sequence, string message) => Add("messageReceived " + sequence + " " + message);
        public virtual void status(string message) => Add("status " + message);
        public void error(string message) => Add("error " + message);
    }

    /// <summary>
    /// A server side that the test scripts line by line, for replies the stand-in never makes.
    /// </summary>
    public class Peer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient client;
        private StreamReader reader;

        public Peer()
        {
            listener.Start();
        }

        public string Port => ((IPEndPoint)listener.LocalEndpoint).Port.ToString();

        public void Accept()
        {
            client = listener.AcceptTcpClient();
            client.GetStream().ReadTimeout = 15000;
            reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        }

        public string ReadLine() => reader.ReadLine();

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            client?.Close();
            listener.Stop();
        }
    }
}
