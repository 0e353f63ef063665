/*
 * Holds one message's text with its integer id, as public mutable fields.
 */
using System;

namespace MClient
{
    public class MMessage 
    {
        public int id;
        public String message;

        public MMessage(int position, String msg)
        {
            id = position;
            message = msg; 
        }
    }
}
