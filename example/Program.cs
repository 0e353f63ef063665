using System;
using MClient;

namespace Example
{
    /// <summary>
    /// Drives the library from typed commands: "b &lt;text&gt;" broadcasts, "m &lt;text&gt;" sends a
    /// message, "i &lt;type&gt;" requests an inventory, and "q" or the end of input quits.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
            {
                Console.WriteLine("usage: example <ip> <port> <name> [persistent]");
                return;
            }
            SocketClient connection = new SocketClient(args[0], args[1], args.Length == 4 && args[3] == "persistent");
            MClientHandler handler = new MClientHandler(args[2], connection, "ASCII", new SimpleMCallback());
            handler.SetBroadcastMessageStore(new MemoryMessageStore());
            handler.connect();

            String line;
            while ((line = Console.ReadLine()) != null && line != "q")
            {
                String text = line.Length > 2 ? line.Substring(2) : "";
                if (line.StartsWith("b "))
                    handler.broadcast(text);
                else if (line.StartsWith("m "))
                    handler.sendMessage(text);
                else if (line.StartsWith("i "))
                    handler.InventoryRequest(text);
            }
            handler.quit();
        }
    }
}
