/*
 * Delegate signatures the matchmaking peer uses to queue outgoing operations and to report request
 * results, wait-status updates, found rooms and debug messages to its listeners.
 */
namespace MatchmakingClient
{
    public delegate void EnqueueOperation();
    public delegate void OnRequestReturnEvent(QuickgameData.QuickgameOperationCodes operation, QuickgameData.QuickgameStatus code, string gameId, string serverAddress);
    public delegate void OnStatusUpdateEvent(QuickgameData.QuickgameStatus code, int waitTimeInSeconds = 0);
    public delegate void OnRoomFoundEvent(QuickgameData.QuickgameStatus code, QuickgameData.RoomData room);
    public delegate void OnDebugReturn(ExitGames.Client.Photon.DebugLevel level, string message);
}
