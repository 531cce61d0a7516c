/*
 * Wraps a Photon LitePeer for a matchmaking client and acts as its listener. Requests go through
 * OpCustom, which may switch server and reconnect through the owning client, then queue the send.
 * Service is meant to be called repeatedly: it runs queued sends once the peer is Connected,
 * disconnects after an idle window, and pumps the peer. Responses and events are turned into
 * QuickgameStatus values and passed to the internal callbacks. Enable after a request and Disable
 * after a final result decide whether a later disconnect is reported as an error or treated as
 * going idle.
 */
using System;
using System.Collections.Generic;
using QuickgameData;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Lite;


namespace MatchmakingClient
{
    public class QuickGamePeer : IPhotonPeerListener
    {
        public System.Action OnUpdate { get; set; }
        /// <summary>
        /// Shared under a lock by OpCustom, Service and the connect-failure handler, so sends can
        /// be queued from any thread while Service drains them.
        /// </summary>
        protected Queue<EnqueueOperation> queue = new Queue<EnqueueOperation>();

        /// <summary>
        /// Set true by Enable and false by Disable; while false, Service may disconnect on idle,
        /// and a Disconnect status puts the peer to sleep instead of reporting ServerError.
        /// </summary>
        internal bool shouldReconnect;
        /// <summary>
        /// Enable and Disable both set this true; only a Disconnect status that arrives while
        /// shouldReconnect is false clears it.
        /// </summary>
        internal bool isServiceNeeded;
        /// <summary>
        /// Idle window in seconds, added to lastRequestTime in Service to decide when to
        /// disconnect.
        /// </summary>
        private float disconnectAfter;
        private double lastRequestTime;

        /// <summary>
        /// Address set by the last OpCustom that switched servers; while null, CurrentServer falls
        /// back to QuickGameClient.serverAddress.
        /// </summary>
        private string tempServerAddress;

        public LitePeer peer;

        private QuickGameClient client;

        internal OnRequestReturnEvent OnRequestReturn;
        internal OnStatusUpdateEvent OnStatusUpdate;
        internal OnRoomFoundEvent OnRoomFound;
        internal OnDebugReturn OnDebugReturnEvent;


        protected internal QuickGamePeer(QuickGameClient client)
        {
            this.client = client;
            this.peer = new LitePeer(this, ConnectionProtocol.Udp);

            try
            {
                // Type codes 101 and 102 let RoomData and PlayerData travel as parameters; the
                // registry is static, so a second peer would register the same types again.
                PhotonPeer.RegisterType(typeof(RoomData), 101, RoomData.Serialize, RoomData.Deserialize);
                PhotonPeer.RegisterType(typeof(PlayerData), 102, PlayerData.Serialize, PlayerData.Deserialize);
            }
            catch (Exception)
            {
                // nothing, already registered
            }
        }

        public void DebugReturn(DebugLevel level, string message)
        {
            if (OnDebugReturnEvent != null)
            {
                OnDebugReturnEvent(level, message);
            }
        }

        #region Request return

        public virtual void OnOperationResponse(OperationResponse operationResponse)
        {
            QuickgameStatus status;
            // The return code is narrowed to a byte and checked against the enum; an undefined
            // code, for example one the enum does not list, is reported as ServerError.
            if (Enum.IsDefined(typeof(QuickgameStatus), (byte)operationResponse.ReturnCode))
                status = (QuickgameStatus)operationResponse.ReturnCode;
            else
            {
                status = QuickgameStatus.ServerError;
            }


            switch (operationResponse.OperationCode)
            {
                case (byte)QuickgameOperationCodes.MatchmakingJoin:
                case (byte)QuickgameOperationCodes.MatchmakingCreateRoom:
                case (byte)QuickgameOperationCodes.MatchmakingTestConnect:
                    try
                    {
                        // Runs before the parameters are read, so a ServerError or GameFound
                        // response stops reconnecting even when parsing below fails.
                        CheckDisable(status);
                        // Key 111 holds the game id and 112 the server address; if either is
                        // missing or not a string, the exception sends control to the catch below.
                        string returnedGameId = (string)operationResponse.Parameters[111];
                        string returnedServerAddress = (string)operationResponse.Parameters[112];
                        // The returned address is written to the owning client's _region.
                        client._region = returnedServerAddress;
                        if (OnRequestReturn != null)
                        {
                            OnRequestReturn((QuickgameOperationCodes)operationResponse.OperationCode, status, returnedGameId, returnedServerAddress);
                        }
                    }
                    catch (Exception)
                    {
                        DebugReturn(DebugLevel.ERROR, "[MM] Wrong response format");
                        if (OnRequestReturn != null)
                        {
                            // Listeners still get the operation and status, with an empty game id
                            // and no address.
                            OnRequestReturn((QuickgameOperationCodes)operationResponse.OperationCode, status, "", null);
                        }
                    }
                    break;
                    
            }
        }

        private void CheckDisable(QuickgameStatus status)
        {
            // Both statuses end the session: reconnecting stops and the idle timer restarts.
            if (status == QuickgameStatus.ServerError || status == QuickgameStatus.GameFound)
            {
                Disable();
            }
        }

        #endregion

        #region Status change

        public void OnStatusChanged(StatusCode statusCode)
        {
            DebugReturn(DebugLevel.INFO, "---OnStatusChanged:" + statusCode);
            switch (statusCode)
            {
                case StatusCode.ExceptionOnConnect:
                    // Sends queued for the failed connection are dropped so they do not run after
                    // a later successful connect.
                    lock (queue)
                    {
                        this.queue.Clear();
                    }
                    Disable();
                    if (OnStatusUpdate != null)
                    {
                        OnStatusUpdate(QuickgameStatus.ServerError, 0);
                    }
                    break;
                case StatusCode.Disconnect:
                    // After a final result, a disconnect just ends servicing; during an active
                    // request it is reported as a server error.
                    if (!shouldReconnect)
                    {
                        isServiceNeeded = false;
                        DebugReturn(DebugLevel.INFO, "Going to sleep..");
                    }
                    else
                    {
                        if (OnStatusUpdate != null)
                        {
                            OnStatusUpdate(QuickgameStatus.ServerError, 0);
                        }
                    }
                    break;
                
            }
        }

        #endregion

        #region Events
        
        public void OnEvent(EventData eventData)
        {
            DebugReturn(DebugLevel.INFO, "\n---OnEvent: " + (EvCodeEnum)eventData.Code +"("+eventData.Code + ")");
            switch (eventData.Code)
            {
                case (byte)QuickgameEvents.WaitEvent:
                    // Parameter 0 carries the status byte and parameter 1 the wait time in
                    // seconds.
                    QuickgameStatus status = (QuickgameStatus)(byte)eventData.Parameters[0];
                    int waitTimeInSeconds = (int)eventData.Parameters[1];
                    DebugReturn(DebugLevel.ALL, "Wait event recieved");
                    if (OnStatusUpdate != null)
                    {
                        OnStatusUpdate(status, waitTimeInSeconds);
                    }
                    break;

                case (byte)QuickgameEvents.RoomFoundEvent:
                    status = (QuickgameStatus)(byte)eventData.Parameters[0];
                    RoomData room = (RoomData)eventData.Parameters[1];
                    DebugReturn(DebugLevel.ALL, "RoomFound event recieved");
                    DebugReturn(DebugLevel.ALL, room!=null?room.ToString():"room = null");
                    if (OnRoomFound != null)
                    {
                        OnRoomFound(status, room);
                    }
                    // A found room is a final result, so reconnecting stops and the peer
                    // disconnects once the idle window passes.
                    Disable();
                    break;
            }

        }
        #endregion

        #region Custom request to MM

        public void OpCustom(byte operationRequest, Dictionary<byte, object> data, bool reliable, string newServer = null)
        {

            // Example: with no temporary address and newServer "B" differing from the default, the
            // peer disconnects and the client reconnects to "B". Passing null while a temporary
            // address is set also triggers this, switching back to the default.
            if (newServer != tempServerAddress && newServer != CurrentServer)
            {
                DebugReturn(DebugLevel.INFO, "\n---Changing address from: " + CurrentServer + " to "+newServer );
                tempServerAddress = newServer;
                peer.Disconnect();
                client.Connect();
            }


            lock (queue)
            {
                // The send is deferred because the peer may still be connecting; Service runs it
                // once the state is Connected.
                queue.Enqueue(delegate
                {
                    peer.OpCustom(operationRequest, data, reliable);
                });
            }

            // Marks the session active so Service keeps the connection and restarts the idle
            // timer.
            Enable();
        }
        
        #endregion
        
        
        #region Connection

        public string CurrentServer
        {
            get
            {
                return tempServerAddress ?? QuickGameClient.serverAddress;
            }
        }

        public void Connect(string applicationName, float disconnectAfter = 40f)
        {
            // Uses the current address, so a prior OpCustom switch decides the target; the default
            // idle window is 40 seconds.
            peer.Connect(CurrentServer, applicationName);
            this.disconnectAfter = disconnectAfter;
        }

        public void Disconnect()
        {
            peer.Disconnect();
            // Disable restarts the idle timer and stops reconnecting.
            Disable();
        }

        #endregion


        #region Service

        public void Service()
        {
            lock (queue)
            {
                // Queued sends stay pending while not Connected and all run in order, under the
                // same lock as OpCustom.
                if (peer.PeerState == PeerStateValue.Connected)
                {
                    while (queue.Count > 0)
                    {
                        queue.Dequeue()();
                    }
                }
            }

            if (!shouldReconnect)
            {
                // Example: with disconnectAfter 40 and lastRequestTime 1000, the peer disconnects
                // on the first call after CurrentTime passes 1040, but only after Disable.
                if (lastRequestTime + disconnectAfter < CurrentTime)
                {
                    Disconnect();
                }
            }
            // Pumping the peer after the queue is drained lets this call dispatch the sends just
            // issued and deliver their callbacks.
            peer.Service();
            if (OnUpdate != null)
            {
                OnUpdate();
            }
        }

        private double CurrentTime
        {
            get
            {
                // Seconds from a fixed local-time reference, used only for differences against
                // lastRequestTime.
                return (DateTime.Now - new DateTime(2014, 1, 1)).TotalSeconds;
            }
        }

        private void Enable()
        {
            isServiceNeeded = true;
            shouldReconnect = true;
            lastRequestTime = CurrentTime;
        }

        private void Disable()
        {
            isServiceNeeded = true;
            shouldReconnect = false;
            lastRequestTime = CurrentTime;
        }
        #endregion
    }

    /// <summary>
    /// Used only to name event codes in the OnEvent log line; other codes print as their number.
    /// </summary>
    internal enum EvCodeEnum : byte
    {
        Join = 255,
        Leave = 254,
        PropertiesChanged = 253,

    }

    #region Lite op codes

    internal enum OpCodeEnum : byte
    {
        Join = 255,
        Leave = 254,
        RaiseEvent = 253,
        SetProperties = 252,
        GetProperties = 251
    }
    #endregion
}
