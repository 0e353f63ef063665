/*
 * Turns an MMessage into text as its id, an SOH character (char 1), then its text; decode reverses
 * this.
 */
using System;
using System.Text;

namespace MClient
{
    public class MCommandUtils 
    {
        private const char SOH = (char)1;
  
        public static String encode(MMessage msg)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(msg.id).Append(SOH).Append(msg.message);
            return sb.ToString();
        }

        public static MMessage decode(String msg)
        {
            // A limit of two parts keeps later SOH characters inside the text.
            String[] parts = msg.Split(new char[] { SOH }, 2);
            int position = Convert.ToInt32(parts[0]);
            String message = parts[1];
            return new MMessage(position, message);
        }
    }
}
