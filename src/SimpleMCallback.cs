/*
 * Implements MClientCallback by writing one console line per callback. Each line names the event
 * and adds the sequence number and text where the callback has them.
 */
using System;

namespace MClient
{
    public class SimpleMCallback : MClientCallback 
    {
        public void connected()
        {
            Console.WriteLine("connected");
        }

        public void loggedIn()
        {
            Console.WriteLine("loggedIn");
        }

        public void loggedOut()
        {
            Console.WriteLine("loggedOut");
        }

        public void get_heartbeat()
        {
            Console.WriteLine("get_heartbeat");
        }

        public void disconnected()
        {
            Console.WriteLine("disconnected");
        }

        public void messageReceived(int seq, String message)
        {
            // For seq 5 and text "hi", this prints messageReceived.:[5].:hi.
            Console.WriteLine("messageReceived.:[" + seq + "].:" + message );
        }

        public void status(String message)
        {
            Console.WriteLine("status.:" + message );
        }

        public void error(String message)
        {
            // Errors go to standard output, like every other callback here.
            Console.WriteLine("error.:" + message );
        }

        public void onInventory(int sequence, string message)
        {
            Console.WriteLine("onInventory.:[" + sequence + "].:" + message);
        }

        /// <summary>
        /// Only the label is printed, since this callback carries no data.
        /// </summary>
        public void onInventoryComplete( )
        {
            Console.WriteLine("onInventoryComplete.:");
        }
    }
}
