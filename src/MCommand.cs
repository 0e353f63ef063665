/*
 * Defines a fixed set of eight commands, each pairing a number with a one-letter code. The
 * constructor is private, so the static fields are the only instances and can be compared by
 * reference. toInt and toCode read the pair back, and getValue maps a code string to its instance.
 */
using System;

namespace MClient
{
    public class MCommand 
    {
        private int num;
        private string command;
        public const string MESSAGE_SPLITER = " ";
        public const string MESSAGE_STATUS_OK = "OK";
        public static MCommand LOGIN = new MCommand(0, "L");
        public static MCommand QUIT = new MCommand(1, "Q");
        public static MCommand BROADCAST = new MCommand(2,"B");
        public static MCommand HEARTBEAT = new MCommand(3, "H");
        public static MCommand MESSAGE = new MCommand(4, "M");
        public static MCommand RESENDREQ = new MCommand(5, "R");
        public static MCommand RESETREQ = new MCommand(6, "S");
        public static MCommand INVENTORY = new MCommand(7, "I") ;

        private MCommand(int num, string command)
        {
            this.num = num;
           
             this.command = command;
            
         }

        public int toInt( )
        {
            return num;
        }

        public String toCode( )
        {
            return command;
        }

        public static MCommand getValue(String s)
        {
            // Upper-casing first means "l" and "L" both give LOGIN. The input must not be null.
            // Any other code, such as "X" or a full word like "LOGIN", ends in the exception
            // below.
            s = s.ToUpper();
            if (MCommand.LOGIN.toCode().Equals(s))
                return MCommand.LOGIN;
            else if (MCommand.QUIT.toCode().Equals(s))
                return MCommand.QUIT;
            else if (MCommand.BROADCAST.toCode().Equals(s))
                return MCommand.BROADCAST;
             else if (MCommand.HEARTBEAT.toCode().Equals(s))
                return MCommand.HEARTBEAT;
            else if (MCommand.MESSAGE.toCode().Equals(s))
                return MCommand.MESSAGE;
            else if (MCommand.RESENDREQ.toCode().Equals(s))
                return MCommand.RESENDREQ;
            else if (MCommand.RESETREQ.toCode().Equals(s))
                return MCommand.RESETREQ;
            else if (MCommand.INVENTORY.toCode().Equals(s))
                return MCommand.INVENTORY;
            else
                throw (new Exception( "Unrecognized command: " + s));
        }
    }
}
