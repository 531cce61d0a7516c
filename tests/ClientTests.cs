/*
 * Tests of QuickGameClient's jobs, each driven through the client as a game uses it, against the
 * matchmaking server stand-in started for each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using MatchmakingClient;
using QuickgameData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientTests : IDisposable
{
    private const string nobodyListens = "127.0.0.1:1";
    private static readonly PlayerData ann = new PlayerData { userID = 1, name = "Ann" };
    private static readonly PlayerData bob = new PlayerData { userID = 2, name = "Bob" };
    private MatchmakingServer server = new MatchmakingServer(0, 2);

    public ClientTests()
    {
        QuickGameClient.serverAddress = server.address;
    }

    public void Dispose()
    {
        server.Stop();
    }

    private static void ServiceUntil(Func<bool> condition, params QuickGameClient[] clients)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            foreach (QuickGameClient client in clients)
            {
                client.Service();
            }
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    private static List<string> Log(QuickGameClient client)
    {
        List<string> log = new List<string>();
        client.OnRequestReturn += (operation, code, gameId, address) => log.Add(operation + " " + code + " " + gameId + " " + address);
        client.OnStatusUpdate += (code, seconds) => log.Add(code + " " + seconds);
        client.OnRoomFound += (code, room) => log.Add(code + " " + room.mapName + " " + string.Join(",", room.players.Select(p => p.name)));
        client.OnDebugReturn += (level, message) => log.Add(message);
        return log;
    }

    [Fact]
    public void RequestRoomWithNoServerReportsErrorAndSleeps()
    {
        QuickGameClient.serverAddress = nobodyListens;
        QuickGameClient client = new QuickGameClient();
        List<string> log = Log(client);
        client.RequestRoom(ann, "map", RoomTag.Default);
        ServiceUntil(() => log.Contains("Going to sleep.."), client);
        Assert.Contains("ServerError 0", log);
    }

    [Fact]
    public void RequestRoomForPartyFindsRoom()
    {
        QuickGameClient client = new QuickGameClient();
        List<string> log = Log(client);
        RoomData found = null;
        client.OnRoomFound += (code, room) => found = room;
        client.RequestRoom(ann, new List<PlayerData> { ann, bob }, "party", RoomTag.Default);
        ServiceUntil(() => log.Contains("GameFound party Ann,Bob"), client);
        Assert.Contains("MatchmakingCreateRoom Ok " + found.gameId + " " + server.address, log);
        Assert.Equal(server.address, client.Region);
    }

    [Fact]
    public void WaitingClientIsMatchedWithNextButNotWithCancelled()
    {
        QuickGameClient first = new QuickGameClient();
        QuickGameClient second = new QuickGameClient();
        QuickGameClient cancelled = new QuickGameClient();
        List<string> firstLog = Log(first);
        List<string> secondLog = Log(second);
        List<string> cancelledLog = Log(cancelled);
        cancelled.RequestRoom(bob, "wait", RoomTag.Default);
        ServiceUntil(() => cancelled.Region != null, cancelled);
        cancelled.RequestCancel();
        first.RequestRoom(ann, "wait", RoomTag.Default);
        ServiceUntil(() => firstLog.Contains("Waiting 1"), first, cancelled);
        second.RequestRoom(bob, "wait", RoomTag.Default);
        ServiceUntil(() => firstLog.Contains("GameFound wait Ann,Bob") && secondLog.Contains("GameFound wait Ann,Bob"), first, second, cancelled);
        Assert.DoesNotContain(cancelledLog, e => e.StartsWith("GameFound"));
    }

    [Fact]
    public void PartyMemberOnOtherServerGetsLeadersRoomAndUnknownPartyFails()
    {
        QuickGameClient leader = new QuickGameClient();
        QuickGameClient member = new QuickGameClient();
        List<string> memberLog = Log(member);
        string partyId = null;
        leader.OnRequestReturn += (operation, code, gameId, address) => partyId = gameId;
        leader.JoinParty(ann);
        ServiceUntil(() => partyId != null, leader);
        QuickGameClient.serverAddress = nobodyListens;
        member.JoinParty(bob, partyId, leader.Region);
        ServiceUntil(() => memberLog.Contains("MatchmakingJoin Ok " + partyId + " " + server.address), member);
        leader.RequestRoom(ann, new List<PlayerData> { ann, bob }, "party", RoomTag.Default);
        ServiceUntil(() => memberLog.Contains("GameFound party Ann,Bob"), leader, member);
        member.JoinParty(bob, "unknown", leader.Region);
        ServiceUntil(() => memberLog.Contains("MatchmakingJoin ServerError  "), member);
        Assert.Contains("[MM] Wrong response format", memberLog);
    }

    [Fact]
    public void DevRoomStartsWithDevPlayersToStart()
    {
        QuickGameClient client = new QuickGameClient();
        List<string> log = Log(client);
        client.SetDevParams(2);
        client.RequestDevRoom(ann, "dev", RoomTag.Default);
        ServiceUntil(() => log.Contains("Waiting 1"), client);
        client.SetDevParams(null);
        client.RequestDevRoom(ann, "dev", RoomTag.Default);
        ServiceUntil(() => log.Contains("GameFound dev Ann"), client);
    }

    [Fact]
    public void DisconnectedClientSleepsAndIsNotMatched()
    {
        QuickGameClient gone = new QuickGameClient();
        QuickGameClient later = new QuickGameClient();
        List<string> goneLog = Log(gone);
        List<string> laterLog = Log(later);
        gone.RequestRoom(ann, "gone", RoomTag.Default);
        ServiceUntil(() => gone.Region != null, gone);
        gone.Disconnect();
        ServiceUntil(() => goneLog.Contains("Going to sleep.."), gone);
        later.RequestRoom(bob, "gone", RoomTag.Default);
        ServiceUntil(() => laterLog.Contains("Waiting 1"), later);
        Assert.DoesNotContain(laterLog, e => e.StartsWith("GameFound"));
    }

    [Fact]
    public void ServerStopReportsErrorAndClientConnectsAgain()
    {
        QuickGameClient client = new QuickGameClient();
        List<string> log = Log(client);
        client.RequestRoom(ann, "stop", RoomTag.Default);
        ServiceUntil(() => client.Region != null, client);
        server.Stop();
        ServiceUntil(() => log.Contains("ServerError 0"), client);
        server = new MatchmakingServer(int.Parse(server.address.Split(':')[1]), 2);
        ServiceUntil(() => client.peer.peer.PeerState == PeerStateValue.Connected, client);
    }
}
