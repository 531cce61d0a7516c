/*
 * QuickGameClient's jobs, driven as a game drives them, against a matchmaking server stand-in.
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

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own server and Dispose stops
/// it. Test parallelization is off because the tests overwrite the static
/// QuickGameClient.serverAddress.
/// </summary>
public class ClientTests : IDisposable
{
    /// <summary>
    /// Nothing listens on port 1 of the loopback address, so a client pointed here gets no answer.
    /// </summary>
    private const string nobodyListens = "127.0.0.1:1";
    private static readonly PlayerData ann = new PlayerData { userID = 1, name = "Ann" };
    private static readonly PlayerData bob = new PlayerData { userID = 2, name = "Bob" };
    /// <summary>
    /// Port 0 lets the system choose a free port, and server.address reports the port it chose. The
    /// second argument makes the server fill a room once its parties hold two players in total.
    /// </summary>
    private MatchmakingServer server = new MatchmakingServer(0, 2);

    public ClientTests()
    {
        QuickGameClient.serverAddress = server.address;
    }

    public void Dispose()
    {
        server.Stop();
    }

    /// <summary>
    /// This calls Service on every given client about every 10 ms until the condition holds or 5
    /// seconds pass, then asserts the condition, so a timeout fails the test instead of hanging it.
    /// </summary>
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

    /// <summary>
    /// Each callback is logged as its arguments joined by spaces, and the tests look for exact
    /// entries such as "GameFound party Ann,Bob" (code, map name, player names). The local entries
    /// exists because a lambda cannot capture an out parameter.
    /// </summary>
    private static QuickGameClient LoggedClient(out List<string> log)
    {
        QuickGameClient client = new QuickGameClient();
        List<string> entries = log = new List<string>();
        client.OnRequestReturn += (operation, code, gameId, address) => entries.Add(operation + " " + code + " " + gameId + " " + address);
        client.OnStatusUpdate += (code, seconds) => entries.Add(code + " " + seconds);
        client.OnRoomFound += (code, room) => entries.Add(code + " " + room.mapName + " " + string.Join(",", room.players.Select(p => p.name)));
        client.OnDebugReturn += (level, message) => entries.Add(message);
        return client;
    }

    [Fact]
    public void RequestRoomWithNoServerReportsErrorAndSleeps()
    {
        QuickGameClient.serverAddress = nobodyListens;
        QuickGameClient client = LoggedClient(out List<string> log);
        client.RequestRoom(ann, "map", RoomTag.Default);
        ServiceUntil(() => log.Contains("Going to sleep.."), client);
        Assert.Contains("ServerError 0", log);
    }

    [Fact]
    public void RequestRoomForPartyFindsRoom()
    {
        QuickGameClient client = LoggedClient(out List<string> log);
        RoomData found = null;
        int updates = 0;
        client.OnRoomFound += (code, room) => found = room;
        // The counter is checked after the room is found, to show that the handler ran at least
        // once while the client was serviced.
        client.peer.OnUpdate = () => updates++;
        client.RequestRoom(ann, new List<PlayerData> { ann, bob }, "party", RoomTag.Default);
        ServiceUntil(() => log.Contains("GameFound party Ann,Bob"), client);
        Assert.True(updates > 0);
        Assert.Contains("MatchmakingCreateRoom Ok " + found.gameId + " " + server.address, log);
        Assert.Equal(server.address, client.Region);
    }

    [Fact]
    public void BackgroundThreadServicesSharedInstance()
    {
        // The flag is cleared right after Instance is read so that later tests see it false. This
        // test never calls Service, so only the background thread can deliver the room.
        QuickGameClient.startBackgroundThread = true;
        QuickGameClient client = QuickGameClient.Instance;
        QuickGameClient.startBackgroundThread = false;
        RoomData found = null;
        client.OnRoomFound += (code, room) => found = room;
        client.RequestRoom(ann, new List<PlayerData> { ann, bob }, "thread", RoomTag.Default);
        Assert.True(SpinWait.SpinUntil(() => found != null, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void WaitingClientIsMatchedWithNextButNotWithCancelled()
    {
        QuickGameClient first = LoggedClient(out List<string> firstLog);
        QuickGameClient second = LoggedClient(out List<string> secondLog);
        QuickGameClient cancelled = LoggedClient(out List<string> cancelledLog);
        cancelled.RequestRoom(bob, "wait", RoomTag.Default);
        ServiceUntil(() => cancelled.Region != null, cancelled);
        cancelled.RequestCancel();
        first.RequestRoom(ann, "wait", RoomTag.Default);
        // cancelled is serviced here too so that its queued cancel is sent. The first wait event
        // reports 1 second after the request.
        ServiceUntil(() => firstLog.Contains("Waiting 1"), first, cancelled);
        second.RequestRoom(bob, "wait", RoomTag.Default);
        ServiceUntil(() => firstLog.Contains("GameFound wait Ann,Bob") && secondLog.Contains("GameFound wait Ann,Bob"), first, second, cancelled);
        Assert.DoesNotContain(cancelledLog, e => e.StartsWith("GameFound"));
    }

    [Fact]
    public void PartyMemberOnOtherServerGetsLeadersRoomAndUnknownPartyFails()
    {
        QuickGameClient leader = new QuickGameClient();
        QuickGameClient member = LoggedClient(out List<string> memberLog);
        string partyId = null;
        leader.OnRequestReturn += (operation, code, gameId, address) => partyId = gameId;
        leader.JoinParty(ann);
        ServiceUntil(() => partyId != null, leader);
        // The member's own server address now points where nobody listens, yet the test expects
        // the answer from server.address, which leader.Region supplies.
        QuickGameClient.serverAddress = nobodyListens;
        member.JoinParty(bob, partyId, leader.Region);
        ServiceUntil(() => memberLog.Contains("MatchmakingJoin Ok " + partyId + " " + server.address), member);
        leader.RequestRoom(ann, new List<PlayerData> { ann, bob }, "party", RoomTag.Default);
        ServiceUntil(() => memberLog.Contains("GameFound party Ann,Bob"), leader, member);
        member.JoinParty(bob, "unknown", leader.Region);
        // An unknown party id gets ServerError with no gameId and no address, which is why the
        // entry has two trailing spaces.
        ServiceUntil(() => memberLog.Contains("MatchmakingJoin ServerError  "), member);
        Assert.Contains("[MM] Wrong response format", memberLog);
    }

    [Fact]
    public void DevRoomStartsWithDevPlayersToStart()
    {
        QuickGameClient client = LoggedClient(out List<string> log);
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
        QuickGameClient gone = LoggedClient(out List<string> goneLog);
        QuickGameClient later = LoggedClient(out List<string> laterLog);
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
        QuickGameClient client = LoggedClient(out List<string> log);
        client.RequestRoom(ann, "stop", RoomTag.Default);
        ServiceUntil(() => client.Region != null, client);
        server.Stop();
        // Stop sends each client a Disconnect, and the client is expected to report it as
        // ServerError with 0 seconds.
        ServiceUntil(() => log.Contains("ServerError 0"), client);
        // The new server reuses the port parsed from the old "host:port" address, so the client
        // can reach it again at the same address.
        server = new MatchmakingServer(int.Parse(server.address.Split(':')[1]), 2);
        ServiceUntil(() => client.peer.peer.PeerState == PeerStateValue.Connected, client);
    }

    [Fact]
    public void ClientSleepsFortySecondsAfterRoomFound()
    {
        QuickGameClient client = LoggedClient(out List<string> log);
        client.RequestRoom(ann, new List<PlayerData> { ann, bob }, "idle", RoomTag.Default);
        ServiceUntil(() => log.Contains("GameFound idle Ann,Bob"), client);
        Stopwatch watch = Stopwatch.StartNew();
        // The room was found before the stopwatch started, so the client is expected to go to
        // sleep between 35 and 45 seconds later and then to stop asking for Service.
        while (!log.Contains("Going to sleep.."))
        {
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 45);
            client.Service();
            Thread.Sleep(10);
        }
        Assert.True(watch.Elapsed.TotalSeconds > 35);
        Assert.False(client.IsServiceNeeded);
    }
}
