using System;
using System.Collections.Generic;

namespace MClient
{
    /// <summary>
    /// Holds messages in memory, keyed by sequence number. maxPosition is the highest position
    /// written; it starts at 0, so numbering starts at 1.
    /// </summary>
    public class MemoryMessageStore : IMessageStore<String, int>
    {
        private IDictionary<int, String> messageStorage;
        int maxPosition;
               
        public MemoryMessageStore( )
        {
            messageStorage = new Dictionary<int, String>();
        }

        /// <summary>
        /// Positions above maxPosition return null. A gap below it, or position 0, throws
        /// KeyNotFoundException.
        /// </summary>
        public string getMessage(int position)
        {
            lock (messageStorage)
            {
                if (position > maxPosition)
                {
                    return null;
                }
                else
                {
                    return messageStorage[position];
                }
            }
        }

        /// <summary>
        /// Returns false when the position skips past the next expected one, e.g. position 5 when
        /// maxPosition is 3. In both cases the message is stored and maxPosition moves to the
        /// position, even backwards. A position that is already stored has its text replaced.
        /// </summary>
        public bool setMessage(int position, String msg)
        {
            lock (messageStorage)
            {
                if (position <= maxPosition + 1) //if this position is less than the next expected position then replace the item
                {
                    messageStorage[position] = msg;
                    maxPosition = position;
                    return true;
                }
                else
                {
                    messageStorage[position] = msg; //if this message is greater than the next expected position then we put it and set out position to this position
                    maxPosition = position;
                    return false;
                }
            }
        }

        public bool cleanStorage()
        {
            lock (messageStorage)
            {
                messageStorage.Clear();
                maxPosition = 0;
            }
            return true;
        }
        
        public int getNextPosition()
        {
            return maxPosition + 1;
        }

        /// <summary>
        /// Assigns the next sequence number under the lock and returns it, e.g. 1, 2, 3.
        /// </summary>
        public int addMessage(String msg)
        {
            int position;
            lock (messageStorage)
            {
                maxPosition++;
                position = maxPosition;
                messageStorage.Add(position, msg);
            }
            return position;
        }
    }
}
