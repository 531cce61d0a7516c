/*
 * Tests of QuickGameClient's jobs, each driven through the client as a game uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MatchmakingClient;
using QuickgameData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientTests
{
    private static bool ServiceUntil(Func<bool> condition, params QuickGameClient[] clients)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            foreach (QuickGameClient client in clients)
            {
                client.Service();
            }
            Thread.Sleep(10);
        }
        return condition();
    }

    [Fact]
    public void RequestRoomWithNoServerReportsErrorAndSleeps()
    {
        UdpClient unused = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        QuickGameClient.serverAddress = unused.Client.LocalEndPoint.ToString();
        unused.Close();
        QuickGameClient client = new QuickGameClient();
        List<string> seen = new List<string>();
        client.OnStatusUpdate += (code, seconds) => seen.Add(code + " " + seconds);
        client.OnDebugReturn += (level, message) => seen.Add(message);
        client.RequestRoom(new PlayerData { userID = 1, name = "Ann" }, "map", RoomTag.Default);
        Assert.True(ServiceUntil(() => seen.Contains("Going to sleep.."), client));
        Assert.Contains("ServerError 0", seen);
    }
}
