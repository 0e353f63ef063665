/*
 * Runs a line-based client protocol over an IConnection: logs in, recovers "inventory" data in
 * numbered sequence, and passes broadcasts to a callback and a message store. Incoming text
 * arrives through the MessageReceived event. It is split into command, status and payload, and
 * then routed by command. Inventory rounds run one message type after another. Broadcasts that
 * arrive during a round are held and replayed when the round completes. Gaps in the broadcast
 * sequence become resend requests on a shared queue. A background thread drains that queue and
 * sends heartbeats while the connection is up, and sendText adds anything it cannot send to the
 * same queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MClient
{
    /// <summary>
    /// Transport used by MClientHandler, which subscribes to its events in connect() and calls
    /// isConnected before each send it makes through sendText.
    /// </summary>
    public interface IConnection
    {
        event ConnectionEvents.OnMessageReceived MessageReceived;
        event ConnectionEvents.OnStatusChanged StatusChanged;
        event ConnectionEvents.OnConnected Connected;
        event ConnectionEvents.OnDisconnected Disconnected;
        bool Connect();
        void ConnectAndWait();
        void send(String richTextTxMessage);
        void Close();
        void Reconnect();
        bool isConnected();
        void Disconnect();
        void HandleException(Exception e);
    }

    /// <summary>
    /// Sequence-keyed storage. setMessage's result tells the handler whether a broadcast was
    /// accepted, and getNextPosition supplies both the login start position and the low end of a
    /// resend range.
    /// </summary>
    public interface IMessageStore<TMessage,TPosition>
    {
        TMessage getMessage(TPosition position);
        bool setMessage(TPosition position, TMessage msg);
        bool cleanStorage();
        TPosition getNextPosition();
        TPosition addMessage(TMessage msg);
    }

    /// <summary>
    /// Receives every event the handler produces. status is also called from the resend thread, so
    /// calls can come from more than one thread.
    /// </summary>
    public interface MClientCallback
    {
        void connected();
        void loggedIn();
        void loggedOut();
        void get_heartbeat();
        void disconnected();
        void onInventory(int sequence, String message);
        void onInventoryComplete();
        void messageReceived(int sequence, String message);
        void status(String message);
        void error(String message);
    }

    /// <summary>
    /// When thrown while a broadcast is handled, seqMsg is the single sequence number that is then
    /// re-requested.
    /// </summary>
    public class InvalidMessageException : Exception
    {
        public readonly int seqMsg;
        public InvalidMessageException(int seq)
        {
            seqMsg = seq;
        }
    }

    /// <summary>
    /// Connection state machine. Call SetBroadcastMessageStore before connect, because login()
    /// reads the store without a null check.
    /// </summary>
    public class MClientHandler
    {
        public String Name { get; set; }
        private IConnection mConnection;
        private String encoding;
        private MClientCallback callback;
        //to keep the resend request queued until connected
        private readonly Queue resendRequests = new Queue();
        private bool isResendProcessing;
        /// <summary>
        /// Set at construction, so the first heartbeat from the resend thread comes only after
        /// Heartbeat seconds have passed.
        /// </summary>
        private long lastHeartbeatSecond = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
        /// <summary>
        /// Parsed from the login reply and only reported through status.
        /// </summary>
        private int loggedInSequence;
        /// <summary>
        /// While true, inventory replies are processed and broadcasts are held in inventoryQueue
        /// instead of being delivered.
        /// </summary>
        private bool isInventoryRecovery;
        private IMessageStore<String, int> broadcastMessageStore;
        
        /// <summary>
        /// Broadcasts held during inventory recovery, in arrival order, until CheckOnComplete
        /// replays them.
        /// </summary>
        Queue<MMessage> inventoryQueue = new Queue<MMessage>();
        
        public void SetBroadcastMessageStore(IMessageStore<String,int> broadcastMessageStore)
        {
            this.broadcastMessageStore = broadcastMessageStore;
        }
        public IMessageStore<String,int> GetBroadcastMessageStore()
        {
            return this.broadcastMessageStore;
        }
        /// <summary>
        /// Each call wraps the same underlying queue, so the producers (message handler, sendText)
        /// and the resend thread share one lock.
        /// </summary>
        private Queue getResendRequest()
        {
            return Queue.Synchronized(resendRequests);
        }

        /// <summary>
        /// Heartbeat defaults to 30 seconds and the four inventory message types are queued up
        /// front.
        /// </summary>
        public MClientHandler(String name, IConnection handler, String encode, MClientCallback c)
        {
            Name = name;
            mConnection = handler;
            encoding = encode;
            callback = c;
            Heartbeat = 30;
            initInventoryMsgType();
        }

        /// <summary>
        /// Handlers are attached before ConnectAndWait so the Connected event can trigger login.
        /// Each call adds another set of subscriptions, so handlers run once for every call made.
        /// </summary>
        public void connect()
        {
            mConnection.Connected += new ConnectionEvents.OnConnected(mConnection_Connected);
            mConnection.Disconnected += new ConnectionEvents.OnDisconnected(mConnection_Disconnected);
            mConnection.StatusChanged += new ConnectionEvents.OnStatusChanged(mConnection_StatusChanged);
            mConnection.MessageReceived +=new ConnectionEvents.OnMessageReceived(mConnection_MessageReceived);
            mConnection.ConnectAndWait();
        }

        /// <summary>
        /// Built from an id-0 inventory reply. Index 0 is the key sent back in every request, and
        /// indexes 1 and up are the entries requested. It stays null until the first id-0 reply or
        /// CheckOnComplete, so a -1 or -2 reply before then ends in the outer catch.
        /// </summary>
        private String[] v_InventoryKeyList;
        /// <summary>
        /// Next inventory index that may be delivered. It starts at 1 because index 0 of the key
        /// list is the key itself.
        /// </summary>
        private int v_InventoryExpectedIndex = 1;
        /// <summary>
        /// Filled only by the constructor. Once all four types are dequeued, later completions send
        /// no further inventory request.
        /// </summary>
        private Queue<String> inventoryMsgType = new Queue<String>();

        private void initInventoryMsgType()
        {
            inventoryMsgType.Clear();
            inventoryMsgType.Enqueue("M");
            inventoryMsgType.Enqueue("T");
            inventoryMsgType.Enqueue("U");
            inventoryMsgType.Enqueue("P");
        }


        /// <summary>
        /// Ends the current round: it resets all round state, reports completion, and then either
        /// replays held broadcasts or starts the next type.
        /// </summary>
        private void CheckOnComplete()
        {
            isInventoryRecovery = false;
            v_InventoryExpectedIndex = 1;
            v_InventoryKeyList = new String[0];
            inventoryQueued.Clear();

            callback.onInventoryComplete();

            // Held broadcasts are replayed only once at least one type has left the queue. While
            // the count is still 4 they stay queued for a later completion. Replayed messages go
            // straight to setMessage without the gap check used for live broadcasts.
            while (inventoryQueue.Count > 0 && inventoryMsgType.Count < 4)
            {
                MMessage m = inventoryQueue.Dequeue();
                callback.messageReceived(m.id,m.message);
                broadcastMessageStore.setMessage(m.id, m.message);
            }
            
            // The next round is started after a half-second pause. The pause blocks the thread
            // handling the current message.
            if (inventoryMsgType.Count > 0)
            {
                Thread.Sleep(500);
                String sMsgType = inventoryMsgType.Dequeue();

                isInventoryRecovery = true;
                InventoryRequest(sMsgType);
            }
        }

        /// <summary>
        /// Delivers queued entries while they continue the expected sequence. For example, with
        /// expected 3 and queued {3,4,6}, entries 3 and 4 are delivered and expected becomes 5.
        /// Empty placeholders from a force end advance the index without calling onInventory.
        /// </summary>
        private void CheckFromInventoryQueue()
        {
            while (inventoryQueued.ContainsKey(v_InventoryExpectedIndex))
            {
                callback.status("Inventory From Queued.:[" + v_InventoryExpectedIndex + "].:Detail>>" + inventoryQueued[v_InventoryExpectedIndex]);
                if (!String.IsNullOrEmpty(inventoryQueued[v_InventoryExpectedIndex]))
                {
                    callback.onInventory(v_InventoryExpectedIndex, inventoryQueued[v_InventoryExpectedIndex]);
                }
                inventoryQueued.Remove(v_InventoryExpectedIndex);
                v_InventoryExpectedIndex++;
            }
        }

        /// <summary>
        /// Walks downward from checkFrom while each index is queued and returns the first index
        /// that is not. For example, checkFrom 5 with {4,5} queued returns 3.
        /// </summary>
        private int getSmallestInventoryQueuedSequence(int checkFrom)
        {
            int seq = checkFrom;
            while (inventoryQueued.ContainsKey(seq))
            {
                seq--;
            }

            return seq;
        }

        /// <summary>
        /// Out-of-order inventory entries keyed by index, waiting for the gap before them to be
        /// filled.
        /// </summary>
        private readonly IDictionary<int,String> inventoryQueued = new Dictionary<int, String>();
        
        /// <summary>
        /// A message has the form "command status [payload]". Anything thrown while it is handled,
        /// including parse failures and duplicate dictionary keys, ends in the outer catch as an
        /// error callback.
        /// </summary>
        void mConnection_MessageReceived(string msg)
        {
            callback.status("Raw.:" + msg);
            // An empty message is answered with a heartbeat. The heartbeat is queued instead if
            // the connection is down.
            if(String.IsNullOrEmpty(msg))
            {
                callback.status("Null message");
                sendHeartbeat();
                return;
            }
            // At most three parts are produced, so the payload keeps its inner spaces. For
            // example, "A B c d e" gives ["A","B","c d e"].
            String[] request = msg.Split(" ".ToCharArray(),3,StringSplitOptions.RemoveEmptyEntries);
            if(request.Length<2)
            {
                callback.error("Not valid format.:" + msg);
                return;
            }
            String ack = request[1];
            String cmd = request[0];

            try
            {
                MCommand c = MCommand.getValue(cmd);
                if (MCommand.MESSAGE_STATUS_OK.Equals(ack))
                {
                    if (c.toInt() == MCommand.INVENTORY.toInt())
                    {
                        if(request.Length >2)
                        {
                            String data = request[2];
                            MMessage ix = MCommandUtils.decode(data);
                            //** 20150531 When isInventoryRecovery=true, queue all messages after

                            if (isInventoryRecovery)
                            {
                                // Id 0 carries the key and entry list for the round. With only the
                                // key and no entries, there is nothing to fetch and the round
                                // completes at once.
                                if (ix.id == 0)
                                {
                                    v_InventoryKeyList = ix.message.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                    // Resets ordering and sends the whole list back, starting at
                                    // index 1, as one request.
                                    if (v_InventoryKeyList.Length >1)
                                    {
                                        v_InventoryExpectedIndex = 1;
                                        inventoryQueued.Clear();   
	                                    InventoryFullRequest(ix.message);
	                                    callback.status("Inventory Packed.:Length.:" + v_InventoryKeyList.Length + ".:[" + ix.message + "]");
                                    }
                                    else 
                                    { 
                                        CheckOnComplete();
                                    }
                                }
                                else if (ix.id == -1)
                                {
                                    // Id -1 marks the end of a reply stream. It counts only when
                                    // its message equals the current key.
                                    callback.status("Inventory End.:[" + ix.id + "].: msgType is: [" + ix.message +"]");
                                    if (v_InventoryKeyList.Length >0)
                                    {
                                        if (ix.message == v_InventoryKeyList[0])
                                        {
                                            CheckFromInventoryQueue();
                                            if (v_InventoryExpectedIndex >= v_InventoryKeyList.Length)
                                            {
                                                CheckOnComplete();
                                            }
                                            else
                                            {
                                                callback.status("Inventory End.:[" + ix.message + "].: but current index is: " + v_InventoryExpectedIndex + " < required: " + v_InventoryKeyList.Length);
                                                // Re-requests the missing range up to the contiguous
                                                // queued tail. For example, length 6, expected 2 and
                                                // queued {4,5} give getSmallest(5)=3, so entries 2
                                                // and 3 are re-requested.
                                                InventoryRangeRequest(v_InventoryExpectedIndex, getSmallestInventoryQueuedSequence(v_InventoryKeyList.Length - 1) + 1);
                                            }
                                        }
                                        else
                                        {
                                            callback.status("Inventory End.:[" + ix.id + "].: but msgType is: " + ix.message + ".:Expected Index.:" + v_InventoryExpectedIndex);
                                        }
                                    }//if(v_InventoryKeyList.length>0)
                                    else
                                    {
                                        callback.status("Inventory End.:[" + ix.message + ".:Expected Index.:" + v_InventoryExpectedIndex + "].: but v_InventoryKeyList is Empty");
                                    }
                                }
                                else if (ix.id == -2)
                                {
                                    // A force end carries "key index". The index is marked with an
                                    // empty placeholder so the sequence can advance past it.
                                    callback.status("Inventory Force End.:[" + ix.id + "].: message is: [" + ix.message + "]");
                                    String[] info = ix.message.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                    if (v_InventoryKeyList.Length > 0 && info[0] == v_InventoryKeyList[0])
                                    {
                                        // Dictionary.Add throws if that index is already queued.
                                        // The throw lands in the outer catch.
                                        inventoryQueued.Add(Convert.ToInt32(info[1]), string.Empty);
                                        CheckFromInventoryQueue();
                                        if (v_InventoryExpectedIndex >= v_InventoryKeyList.Length)
                                        {
                                            CheckOnComplete();
                                        }
                                        else
                                        {
                                            // Unlike the -1 case, this re-requests everything from
                                            // the expected index to the end, queued entries
                                            // included.
                                            InventoryRangeRequest(v_InventoryExpectedIndex, v_InventoryKeyList.Length);
                                        }//else
                                    }
                                }
                                else
                                {
                                    // An id below the expected index has already been delivered
                                    // and is ignored.
                                    if (v_InventoryExpectedIndex == ix.id)    //expected
                                    {
                                        callback.status("Inventory Incoming.:[" + ix.id + "].:Detail>>" + ix.message);
                                        callback.onInventory(ix.id, ix.message);
                                        v_InventoryExpectedIndex++;
                                    }
                                    else if (v_InventoryExpectedIndex < ix.id)
                                    {
                                        // Draining first may advance the expected index up to this
                                        // id so that it can be delivered directly. An entry still
                                        // ahead is queued, and it waits until a later reply or an
                                        // end marker drains it.
                                        CheckFromInventoryQueue();

                                        if (v_InventoryExpectedIndex == ix.id)    //expected
                                        {
                                            callback.status("Inventory Incoming.:[" + ix.id + "].:Detail>>" + ix.message);
                                            callback.onInventory(ix.id, ix.message);
                                            v_InventoryExpectedIndex++;
                                        }
                                        else if (v_InventoryExpectedIndex<ix.id)
                                        {
                                            // If the same id is already queued, Add throws and the
                                            // outer catch reports an error.
                                            inventoryQueued.Add(ix.id, ix.message);
                                        }
                                    }
                                }
                            }//if(isInventoryRecovery)
                            else
                            {
                                // Inventory replies outside a recovery round are only reported.
                                callback.status("Inventory Found but not in Inventory.:[" + ix.id + "].:" + ix.message);
                            }
                        }
                        else
                        {
                            callback.error("Unprocessed message, length not enough: [" + c.toCode() + "]=>" + msg);
                        }
                    }
                    else if(c.toInt() == MCommand.BROADCAST.toInt())
                    {
                        if(request.Length >2 && broadcastMessageStore!=null)
                        {
                            String data = request[2];
                            MMessage m = MCommandUtils.decode(data);
                            try
                            {
                                //! 20150603 disp conflict with inventory
                                if (isInventoryRecovery)
                                {
                                    // During inventory recovery, broadcasts are held, then
                                    // replayed and stored by CheckOnComplete.
                                    inventoryQueue.Enqueue(m);
                                }
                                else
                                {
                                    callback.messageReceived(m.id, m.message);
                                    // The next position is read before setMessage, so a refused
                                    // store call can name the start of the gap. For example, next
                                    // 5 and id 8 queue a resend for 5 through 8.
                                    int nextPosition = broadcastMessageStore.getNextPosition();
                                    if (!broadcastMessageStore.setMessage(m.id, m.message))
                                    {
                                        // A next position of 1 or less means no earlier position
                                        // to resend from, so no request is made.
                                        if (nextPosition > 1)
                                        {
                                            queueResendRequest(nextPosition, m.id);
                                        }
                                    }//if(!broadcastMessageStore.setMessage(m.id, m.message))
                                }
                            }catch(InvalidMessageException e)
                            {
                                // The decode call sits outside this try, so only exceptions from
                                // the recovery queue, the callback or the store reach here.
                                queueResendRequest(e.seqMsg,e.seqMsg);
                            }
                        }//if(request.length >2)
                        else
                        {
                            callback.error("Unprocessed message, length not enough or store is Null: [" + c.toCode() + "]=>" + msg);
                        }
                    }else if (c.toInt() == MCommand.MESSAGE.toInt())
                    {
                        callback.status("Message.:" + msg);
                    }
                    else if (c.toInt() == MCommand.LOGIN.toInt())
                    {
                        callback.loggedIn();
                        // The login reply's third part must be a number. If it is missing or not
                        // numeric, the outer catch reports an error after loggedIn has already
                        // fired.
                        loggedInSequence = Convert.ToInt32(request[2]);
                        callback.status("NextSequence.:" + loggedInSequence);
                        // Login opens recovery mode, so broadcasts are held from here on. The
                        // resend thread is restarted for the new session.
                        isInventoryRecovery = true;
                        startProcessResend();
                    }
                    else if (c.toInt() == MCommand.HEARTBEAT.toInt())
                    {
                        callback.get_heartbeat();
                    }
                    else if (c.toInt() == MCommand.QUIT.toInt())
                    {
                        callback.loggedOut();
                        stopProcessResend();
                    }
                    else
                    {
                        callback.error("Unhandled command: [" + c.toCode() + "]=>" + msg);
                    }
                }
                else
                {
                    // A non-OK reply is reported only when it has a payload. Two-part failures are
                    // dropped without a callback.
                    if (request.Length == 3)
                    {
                        callback.error(request[2]);
                    }
                }
            }catch(Exception e)
            {
                callback.error("Unrecognized message: [" + msg + "]" + e.Message);
            }

        }

        /// <summary>
        /// A request is queued only when the range is non-empty, meaning the start is not past the
        /// end.
        /// </summary>
        private void queueResendRequest(int nextPosition, int i)
        {
            if (nextPosition <= i)
            {
                queueResendRequest(MCommand.RESENDREQ.toCode() + " " + nextPosition + " " + i);
            }
        }

        /// <summary>
        /// Request text is "command start key entry[start] … entry[expectedPos-1] " with a trailing
        /// space. expectedPos must not exceed the key list length.
        /// </summary>
        private void InventoryRangeRequest(int startPos, int expectedPos)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append(MCommand.INVENTORY.toCode()).Append(" ").Append(startPos).Append(" ").Append(v_InventoryKeyList[0]).Append(" ");
            for (int i = startPos; i < expectedPos; i++)
            {
                sb.Append(v_InventoryKeyList[i]).Append(" ");
            }

            sendText(sb.ToString());
        }

        /// <summary>
        /// Starts a round for one message type at index 1. The reply's id-0 entry list then drives
        /// the rest of the round.
        /// </summary>
        public void InventoryRequest(String msgType)
        {
            callback.status("InventoryRequest.:" + msgType);

            sendText(MCommand.INVENTORY.toCode() + " " + 1 + " " + msgType);
        }

        /// <summary>
        /// Index 0 is the key, so only entries 1 to Length-1 can be requested singly.
        /// </summary>
        private void InventoryRequest(int positionInArray)
        {
            if (0 < positionInArray && positionInArray < v_InventoryKeyList.Length)
            {
                sendText(MCommand.INVENTORY.toCode() + " " + positionInArray + " " + v_InventoryKeyList[0] + " " + v_InventoryKeyList[positionInArray]);
            }
        }

        /// <summary>
        /// The argument already begins with the key, so the key is not added again.
        /// </summary>
        private void InventoryFullRequest(String symbolsWithKey)
        {
            sendText(MCommand.INVENTORY.toCode() + " " + 1 + " " + symbolsWithKey);
        }

        private void queueResendRequest(String text)
        {
            getResendRequest().Enqueue(text);
        }

        private Thread thrProcessResend;

        /// <summary>
        /// Loop body for the resend thread. It exits only when isResendProcessing turns false, and
        /// per-iteration failures are caught so the loop keeps running.
        /// </summary>
        public void ResendProcess()
        {
            try
            {
                callback.status("ResendProcess.:Started");
                while (isResendProcessing)
                    
                {
                    try
                    {
                        if (mConnection.isConnected())
                        {
                            if (heartbeatNeeded())
                            {
                                sendHeartbeat();
                            }

                            // When the queue is empty, Dequeue throws InvalidOperationException,
                            // which the inner catch turns into a one-second pause and a status
                            // message.
                            String resendText = getResendRequest().Dequeue() as string;
                            if (String.IsNullOrEmpty(resendText))
                            {
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                // sendText puts the text back in the queue if the connection
                                // dropped in the meantime.
                                sendText(resendText);
                                callback.status("ResendProcess.:" + resendText);
                            }
                        }
                        else
                        {
                            // While disconnected, queued requests are kept and polled again every
                            // second.
                            Thread.Sleep(1000);
                            callback.status("ResendProcess.:notConnected");
                        }
                    }catch(Exception e)
                    {
                        Thread.Sleep(1000);
                        callback.status("ResendProcess.:while.:"+e.Message);
                    }
                }
                callback.status("ResendProcess.:End.");
            }
            catch(Exception e)
            {
                callback.status("ResendProcess.:"+e.Message);
            }
        }
        /// <summary>
        /// Heartbeat interval in seconds, compared against whole-second tick counts.
        /// </summary>
        public long Heartbeat { get; set; }
        private void sendHeartbeat()
        {
            long currentServerSecond = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            sendText(MCommand.HEARTBEAT.toCode() + " " + currentServerSecond);
            lastHeartbeatSecond = currentServerSecond;
        }

        /// <summary>
        /// Strictly greater than the interval: with Heartbeat 30 and the last beat at second 100,
        /// second 130 returns false and second 131 returns true.
        /// </summary>
        private bool heartbeatNeeded()
        {
            long currentServerSecond = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            if (currentServerSecond - lastHeartbeatSecond > Heartbeat)
            {
                return true;
            }
            return false;
        }

        void mConnection_StatusChanged(string status)
        {
            callback.status("Connection.:Status.:" + status);
        }

        /// <summary>
        /// Only signals the resend thread to stop. The thread is joined and replaced on the next
        /// login.
        /// </summary>
        void mConnection_Disconnected()
        {
            isResendProcessing = false;
            callback.status("Disconnected");
            callback.disconnected();
        }

        void mConnection_Connected()
        {
            callback.connected();
            login();
        }

        /// <summary>
        /// Sends directly, without queuing, and asks the server to resume from the store's next
        /// position.
        /// </summary>
        public void login()
        {
            mConnection.send(MCommand.LOGIN.toCode() + " " + Name + " " + GetBroadcastMessageStore().getNextPosition() + " " + encoding);
        }

        public void broadcast(String message)
        {
            sendText(MCommand.BROADCAST.toCode() + " " + message);
        }

        /// <summary>
        /// Everything outgoing except login goes through here, so any message that cannot be sent
        /// now waits in the resend queue.
        /// </summary>
        private void sendText(String message)
        {
            if (mConnection != null && mConnection.isConnected())
            {
                mConnection.send(message);
                callback.status("Send.:RAW.:" + message);
            }
            else
            {
                queueResendRequest(message);
            }
        }

        public void sendMessage(String message)
        {
            sendText(MCommand.MESSAGE.toCode() + " " + message);
        }

        /// <summary>
        /// The resend thread is stopped before QUIT is sent, and Disconnect is called whether or
        /// not the connection was up.
        /// </summary>
        public void quit()
        {
            if (mConnection != null)
            {
                if (mConnection.isConnected())
                {
                    stopProcessResend();
                    sendText(MCommand.QUIT.toCode());
                }
                mConnection.Disconnect();
            }
        }

        /// <summary>
        /// An existing thread is stopped first, so at most one resend thread runs. The flag is set
        /// before Start so the new loop does not exit at once.
        /// </summary>
        private void startProcessResend()
        {
            callback.status("startProcessResend");
            if (thrProcessResend != null)
            {
                stopProcessResend();
            }
            thrProcessResend = new Thread(ResendProcess);
            isResendProcessing = true; 
            thrProcessResend.Start();
            callback.status("startProcessResend.:Started.");
        }

        /// <summary>
        /// Join waits for the loop to observe the cleared flag. It runs on whichever thread calls
        /// it, including the message handler on a QUIT reply.
        /// </summary>
        private void stopProcessResend()
        {
            isResendProcessing = false;
            if(thrProcessResend!=null)
            {
                if (thrProcessResend.IsAlive)
                {
                    // isResendProcessing is already false, so the loop ends within about two
                    // seconds.
                    thrProcessResend.Join();
                }
                thrProcessResend = null;
            }
        }
    }
   
}
