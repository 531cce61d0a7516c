/*
 * How a game uses the library: asks stubs/MatchmakingServer (its address as the first argument, else
 * the default) for a room for a party of two, and prints what comes back.
 */
using System;
using System.Threading;
using MatchmakingClient;
using QuickgameData;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0) QuickGameClient.serverAddress = args[0];
        QuickGameClient.startBackgroundThread = true;
        QuickGameClient client = QuickGameClient.Instance;
        ManualResetEvent roomFound = new ManualResetEvent(false);
        client.OnRequestReturn += (operation, code, gameId, serverAddress) => Console.WriteLine("Request return: " + operation + " " + code + " " + gameId + " " + serverAddress);
        client.OnStatusUpdate += (code, waitTimeInSeconds) => Console.WriteLine("Status: " + code + " " + waitTimeInSeconds);
        client.OnRoomFound += (code, room) => Console.WriteLine("Room found: " + code + ": " + room);
        client.OnRoomFound += (code, room) => roomFound.Set();
        client.OnDebugReturn += (level, message) => Console.WriteLine(level + ": " + message.Trim());
        PlayerData ann = new PlayerData { userID = 1, name = "Ann" };
        PlayerData bob = new PlayerData { userID = 2, name = "Bob" };
        client.RequestRoom(ann, new PlayerData[] { ann, bob }, "forest", RoomTag.Default);
        if (!roomFound.WaitOne(TimeSpan.FromSeconds(30))) Console.WriteLine("No room found within 30 seconds.");
        client.Disconnect();
    }
}
