// The stand-in server for MClient: it speaks the line protocol that src/MClientNet.cs reads, on
// 127.0.0.1 only, so the library and its example can run without the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MClient;

namespace MServer
{
    /// <summary>
    /// Numbers and keeps each broadcast, sends it to every logged-in client, and answers login,
    /// resend, message, heartbeat, quit and inventory requests. Each line is printed as it is
    /// received ("&lt;-") and sent ("-&gt;").
    /// </summary>
    public class Server
    {
        private class Client
        {
            public TcpClient tcp;
            public StreamWriter writer;
            public bool loggedIn;
        }

        private readonly MemoryMessageStore broadcasts = new MemoryMessageStore();
        // One entry a line of the inventory file: type, key, text.
        private readonly List<string[]> inventory = new List<string[]>();
        private readonly List<Client> clients = new List<Client>();
        private TcpListener listener;

        public event Action<string> LineReceived;

        public Server(string inventoryFile)
        {
            foreach (string line in File.ReadAllLines(inventoryFile))
            {
                string[] entry = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (entry.Length == 3)
                    inventory.Add(entry);
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: MServer <port> <inventory file>");
                return;
            }
            int port = new Server(args[1]).Start(Convert.ToInt32(args[0]));
            Console.WriteLine("stand-in server listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the given port, 0 for any, and returns the port bound.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Stops listening and closes every client connection.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (Client c in clients)
                    c.tcp.Close();
                clients.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Client c = new Client { tcp = listener.AcceptTcpClient() };
                    c.writer = new StreamWriter(c.tcp.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
                    lock (clients)
                        clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stop() ends the accept loop.
            }
        }

        private void Serve(Client c)
        {
            try
            {
                // ReadLine splits at '\n' and trims a trailing '\r'.
                StreamReader reader = new StreamReader(c.tcp.GetStream(), Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("<- " + line);
                    LineReceived?.Invoke(line);
                    if (!Reply(c, line))
                        break;
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            lock (clients)
                clients.Remove(c);
            c.tcp.Close();
        }

        /// <summary>
        /// Answers one line; returns false when the connection is to be closed.
        /// </summary>
        private bool Reply(Client c, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            string code = words[0];
            string[] codeAndText = line.Split(' ', 2);
            string text = codeAndText.Length == 2 ? codeAndText[1] : "";
            try
            {
                switch (MCommand.getValue(code).toCode())
                {
                    case "L":
                        int from = Number(words, 2);
                        lock (clients)
                        {
                            c.loggedIn = true;
                            Send(c, "L OK " + broadcasts.getNextPosition());
                            SendStored(c, from, broadcasts.getNextPosition() - 1);
                        }
                        return true;
                    case "B":
                        lock (clients)
                        {
                            string numbered = "B OK " + MCommandUtils.encode(new MMessage(broadcasts.addMessage(text), text));
                            foreach (Client each in clients.Where(each => each.loggedIn))
                                Send(each, numbered);
                        }
                        return true;
                    case "R":
                        lock (clients)
                            SendStored(c, Number(words, 1), Number(words, 2));
                        return true;
                    case "M":
                        Send(c, "M OK " + text);
                        return true;
                    case "H":
                        Number(words, 1);
                        Send(c, "H OK");
                        return true;
                    case "Q":
                        Send(c, "Q OK");
                        return false;
                    case "I":
                        SendInventory(c, Number(words, 1), words.Skip(2).ToArray());
                        return true;
                    default:
                        throw new FormatException("not served");
                }
            }
            catch (Exception e)
            {
                Send(c, code + " ERR " + e.Message);
                return true;
            }
        }

        private static int Number(string[] words, int index)
        {
            // Heartbeat seconds count from the year 1, past the range of an int.
            if (index >= words.Length || !long.TryParse(words[index], out long number))
                throw new FormatException("a number is missing or not numeric");
            return (int)number;
        }

        private void SendStored(Client c, int from, int to)
        {
            for (int position = Math.Max(from, 1); position <= to && position < broadcasts.getNextPosition(); position++)
                Send(c, "B OK " + MCommandUtils.encode(new MMessage(position, broadcasts.getMessage(position))));
        }

        /// <summary>
        /// With only a type, sends the key list (id 0) of that type. With keys, sends the entry of
        /// each, numbered from start, a force end (-2) for a key not held, and then the end (-1).
        /// </summary>
        private void SendInventory(Client c, int start, string[] typeAndKeys)
        {
            if (typeAndKeys.Length == 0)
                throw new FormatException("no inventory type");
            string type = typeAndKeys[0];
            if (typeAndKeys.Length == 1)
            {
                IEnumerable<string> keys = inventory.Where(e => e[0] == type).Select(e => e[1]);
                Send(c, "I OK " + MCommandUtils.encode(new MMessage(0, string.Join(" ", typeAndKeys.Concat(keys)))));
                return;
            }
            for (int n = 0; n < typeAndKeys.Length - 1; n++)
            {
                string[] entry = inventory.FirstOrDefault(e => e[0] == type && e[1] == typeAndKeys[n + 1]);
                MMessage reply = entry != null ? new MMessage(start + n, entry[1] + " " + entry[2]) : new MMessage(-2, type + " " + (start + n));
                Send(c, "I OK " + MCommandUtils.encode(reply));
            }
            Send(c, "I OK " + MCommandUtils.encode(new MMessage(-1, type)));
        }

        private static void Send(Client c, string line)
        {
            try
            {
                lock (c.writer)
                    c.writer.WriteLine(line);
                Console.WriteLine("-> " + line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // That client has gone; the others are still served.
            }
        }
    }
}
