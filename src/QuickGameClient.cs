/*
 * Wraps a single QuickGamePeer and turns matchmaking calls into custom operations sent through it,
 * with one shared instance created on first use. The public events only forward subscriptions to
 * that peer, so handlers are stored on the peer. Callers must call Service regularly, either
 * themselves or through the optional background thread. Service also reconnects when the peer is
 * disconnected and flagged to reconnect. A request with no branch uses serverBranch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using QuickgameData;

namespace MatchmakingClient {
    public class QuickGameClient {
        public static string serverAddress = "127.0.0.1:5005";
        public static string serverBranch = "default";
        public QuickGamePeer peer;
        protected static QuickGameClient _instance;
        /// <summary>
        /// Read only in the constructor, so it must be set before the first client is built to have
        /// any effect.
        /// </summary>
        public static bool startBackgroundThread = false;
        protected Thread updateThread;
        public int userID = -1;

        /// <summary>
        /// The peer is created in the constructor, so these accessors always find one to attach
        /// handlers to.
        /// </summary>
        public event OnRequestReturnEvent OnRequestReturn {
            add { peer.OnRequestReturn += value; }
            remove { peer.OnRequestReturn -= value; }
        }
        public event OnStatusUpdateEvent OnStatusUpdate {
            add { peer.OnStatusUpdate += value; }
            remove { peer.OnStatusUpdate -= value; }
        }
        public event OnRoomFoundEvent OnRoomFound {
            add { peer.OnRoomFound += value; }
            remove { peer.OnRoomFound -= value; }
        }
        public event OnDebugReturn OnDebugReturn {
            add { peer.OnDebugReturnEvent += value; }
            remove { peer.OnDebugReturnEvent -= value; }
        }

        protected static readonly object instanceLock = new object();
        public static QuickGameClient Instance {
            get {
                lock (instanceLock) {
                    if (_instance == null) {
                        _instance = new QuickGameClient();
                    }
                    return _instance;
                }
            }
        }
        public bool IsServiceNeeded {
            get { return peer.isServiceNeeded; }
        }

        protected internal string _region;
        public string Region {
            get { return _region; }
        }

        public QuickGameClient() {
            peer = new QuickGamePeer(this);

            // IsBackground lets the process exit while the loop is still running.
            if (startBackgroundThread) {
                updateThread = new Thread(UpdateLoop);
                updateThread.IsBackground = true;
                updateThread.Start();
            }
        }

        /// <summary>
        /// Never returns: each pass services the shared instance and then sleeps 10 ms, so it runs
        /// at most about 100 passes a second.
        /// </summary>
        public static void UpdateLoop() {
            while (true) {
                Instance.Service();
                Thread.Sleep(10);
            }
        }

        public void Connect() {
            peer.Connect("Matchmaking", 40.0f);
        }

        /// <summary>
        /// Does nothing unless the peer reports that service is needed. A dropped peer with
        /// shouldReconnect set is reconnected, then serviced in the same pass.
        /// </summary>
        public void Service() {
            if (IsServiceNeeded) { 
                if (peer.peer.PeerState == PeerStateValue.Disconnected && peer.shouldReconnect) {
                    Connect();
                }
                peer.Service();
            }
        }

        /// <summary>
        /// Sends queued operations without the reconnect check that Service makes.
        /// </summary>
        public void SendOutgoingCommands() {
            if (IsServiceNeeded) {
                peer.peer.SendOutgoingCommands();
            }
        }

        /// <summary>
        /// A player alone is sent as a party of one that holds that same player.
        /// </summary>
        public void RequestRoom(PlayerData playerData, string mapName, RoomTag tag, string branch = null) {
            RequestRoom(playerData, new List<PlayerData> { playerData }, mapName, tag, branch);
        }
        /// <summary>
        /// The party is copied into an array here, so later changes to the sequence do not affect
        /// the request.
        /// </summary>
        public void RequestRoom(PlayerData playerData, IEnumerable<PlayerData> partyData, string mapName, RoomTag tag, string branch = null) {
            Dictionary<byte, object> param = new Dictionary<byte, object>()
            {
                {(byte)QuickGameOpParameterCode.PlayerData, playerData},
                {(byte)QuickGameOpParameterCode.MapName, mapName},
                {(byte)QuickGameOpParameterCode.RoomTag, tag},
                {(byte)QuickGameOpParameterCode.PartyData, partyData.ToArray()},
                {(byte)QuickGameOpParameterCode.Branch, branch ?? serverBranch},
            };
            peer.OpCustom((byte)QuickGameOpCode.RequestRoom, param, true);
        }
        /// <summary>
        /// The server argument goes to the peer unchanged, and a null partyId is still sent as a
        /// parameter.
        /// </summary>
        public void JoinParty(PlayerData playerData, string partyId = null, string server = null, string branch = null) {
            Dictionary<byte, object> param = new Dictionary<byte, object>()
            {
                {(byte)QuickGameOpParameterCode.PlayerData, playerData},
                {(byte)QuickGameOpParameterCode.PartyId, partyId},
                {(byte)QuickGameOpParameterCode.Branch, branch ?? serverBranch},
            };
            peer.OpCustom((byte)QuickGameOpCode.RequestJoinParty, param, true, server);
        }
        public void RequestDevRoom(PlayerData playerData, string mapName, RoomTag tag, string branch = null) {
            Dictionary<byte, object> param = new Dictionary<byte, object>()
            {
                {(byte)QuickGameOpParameterCode.PlayerData, playerData},
                {(byte)QuickGameOpParameterCode.MapName, mapName},
                {(byte)QuickGameOpParameterCode.RoomTag, tag},
                {(byte)QuickGameOpParameterCode.Branch, branch ?? serverBranch},
            };
            peer.OpCustom((byte)QuickGameOpCode.RequestDevRoom, param, true);
        }

        /// <summary>
        /// With null, the operation is still sent, but with an empty parameter set.
        /// </summary>
        public void SetDevParams(int? playersToStart) {
            Dictionary<byte, object> param = new Dictionary<byte, object>();
            if (playersToStart != null) param.Add((byte)QuickGameOpParameterCode.DevPlayersToStart, playersToStart.Value);
            peer.OpCustom((byte)QuickGameOpCode.SetDevParams, param, true);
        }

        public void RequestCancel() {
            // Takes no parameters and is addressed to the peer's CurrentServer.
            peer.OpCustom((byte)QuickGameOpCode.RequestCancel, null, true, newServer: peer.CurrentServer);
        }

        /// <summary>
        /// A service pass sends the cancel while still connected, before Disconnect closes the link.
        /// </summary>
        public void Disconnect() {
            RequestCancel();
            peer.Service();
            peer.Disconnect();
        }
    }
}
