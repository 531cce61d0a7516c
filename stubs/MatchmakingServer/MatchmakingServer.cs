/*
 * Plain stand-in for the matchmaking server, a game's server: parties asking for the same branch,
 * map and tag share a room. Run: dotnet run --project stubs/MatchmakingServer -- [port] [playersPerRoom]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using QuickgameData;

public class MatchmakingServer
{
    private class Client
    {
        public IPEndPoint endPoint;
        public PlayerData[] party;
        public string partyId;
        public Room room;
        public int devPlayersToStart = 1;
        public DateTime requestTime;
        public DateTime lastWait;
    }

    private class Room
    {
        public string key;
        public string gameId;
        public string mapName;
        public int size;
        public List<Client> clients = new List<Client>();
    }

    public readonly string address;
    private readonly int playersPerRoom;
    private readonly UdpClient socket;
    private readonly Thread thread;
    private readonly Dictionary<IPEndPoint, Client> clients = new Dictionary<IPEndPoint, Client>();
    private readonly Dictionary<string, Room> openRooms = new Dictionary<string, Room>();
    private volatile bool running = true;

    public static void Main(string[] args)
    {
        MatchmakingServer server = new MatchmakingServer(args.Length > 0 ? int.Parse(args[0]) : 5005, args.Length > 1 ? int.Parse(args[1]) : 2);
        Console.CancelKeyPress += (sender, e) => server.Stop();
        Console.WriteLine("Matchmaking server stand-in listening on " + server.address);
        server.thread.Join();
    }

    public MatchmakingServer(int port, int playersPerRoom)
    {
        PhotonPeer.RegisterType(typeof(RoomData), 101, RoomData.Serialize, RoomData.Deserialize);
        PhotonPeer.RegisterType(typeof(PlayerData), 102, PlayerData.Serialize, PlayerData.Deserialize);
        this.playersPerRoom = playersPerRoom;
        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        address = socket.Client.LocalEndPoint.ToString();
        thread = new Thread(Run);
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        thread.Join();
        foreach (Client client in clients.Values)
        {
            Send(client, new Message { kind = MessageKind.Disconnect });
        }
        socket.Close();
    }

    private void Run()
    {
        while (running)
        {
            if (socket.Client.Poll(100000, SelectMode.SelectRead))
            {
                IPEndPoint from = null;
                Message message = Message.FromBytes(socket.Receive(ref from));
                Handle(from, message);
            }
            foreach (Client client in clients.Values.Where(c => c.room != null && DateTime.Now - c.lastWait >= TimeSpan.FromSeconds(1)))
            {
                client.lastWait = DateTime.Now;
                Send(client, new Message { kind = MessageKind.Event, code = (byte)QuickgameEvents.WaitEvent,
                    parameters = { { 0, (byte)QuickgameStatus.Waiting }, { 1, (int)(DateTime.Now - client.requestTime).TotalSeconds } } });
            }
        }
    }

    private void Handle(IPEndPoint from, Message message)
    {
        Client client;
        if (message.kind == MessageKind.Connect)
        {
            clients[from] = new Client { endPoint = from };
            Send(clients[from], new Message { kind = MessageKind.Accept });
            return;
        }
        if (!clients.TryGetValue(from, out client)) return;
        if (message.kind == MessageKind.Disconnect)
        {
            Leave(client);
            clients.Remove(from);
            return;
        }
        Message response = new Message { kind = MessageKind.Response, code = message.code };
        switch ((QuickGameOpCode)message.code)
        {
            case QuickGameOpCode.RequestRoom:
            case QuickGameOpCode.RequestDevRoom:
                Leave(client);
                bool dev = message.code == (byte)QuickGameOpCode.RequestDevRoom;
                client.party = Get(message, QuickGameOpParameterCode.PartyData) as PlayerData[] ?? new PlayerData[] { (PlayerData)Get(message, QuickGameOpParameterCode.PlayerData) };
                string mapName = (string)Get(message, QuickGameOpParameterCode.MapName);
                string key = dev + "/" + Get(message, QuickGameOpParameterCode.Branch) + "/" + mapName + "/" + Get(message, QuickGameOpParameterCode.RoomTag);
                Room room;
                if (!openRooms.TryGetValue(key, out room))
                {
                    room = new Room { key = key, gameId = Guid.NewGuid().ToString("N"), mapName = mapName, size = dev ? client.devPlayersToStart : playersPerRoom };
                    openRooms[key] = room;
                }
                room.clients.Add(client);
                client.room = room;
                client.requestTime = client.lastWait = DateTime.Now;
                response.parameters[111] = room.gameId;
                response.parameters[112] = address;
                Send(client, response);
                if (room.clients.Sum(c => c.party.Length) < room.size) return;
                openRooms.Remove(room.key);
                RoomData roomData = new RoomData { gameId = room.gameId, serverAddress = address, mapName = room.mapName, players = room.clients.SelectMany(c => c.party).ToArray() };
                foreach (Client found in clients.Values.Where(c => room.clients.Any(r => r == c || c.partyId != null && r.partyId == c.partyId)))
                {
                    Send(found, new Message { kind = MessageKind.Event, code = (byte)QuickgameEvents.RoomFoundEvent, parameters = { { 0, (byte)QuickgameStatus.GameFound }, { 1, roomData } } });
                }
                foreach (Client found in room.clients)
                {
                    found.room = null;
                }
                return;
            case QuickGameOpCode.SetDevParams:
                client.devPlayersToStart = (int)(Get(message, QuickGameOpParameterCode.DevPlayersToStart) ?? 1);
                break;
            case QuickGameOpCode.RequestJoinParty:
                string partyId = (string)Get(message, QuickGameOpParameterCode.PartyId);
                if (partyId != null && !clients.Values.Any(c => c.partyId == partyId))
                {
                    response.returnCode = (short)QuickgameStatus.ServerError;
                    break;
                }
                client.partyId = partyId ?? Guid.NewGuid().ToString("N");
                response.parameters[111] = client.partyId;
                response.parameters[112] = address;
                break;
            case QuickGameOpCode.RequestCancel:
                Leave(client);
                break;
        }
        Send(client, response);
    }

    private static object Get(Message message, QuickGameOpParameterCode code)
    {
        object value;
        message.parameters.TryGetValue((byte)code, out value);
        return value;
    }

    private void Leave(Client client)
    {
        if (client.room == null) return;
        client.room.clients.Remove(client);
        if (client.room.clients.Count == 0) openRooms.Remove(client.room.key);
        client.room = null;
    }

    private void Send(Client client, Message message)
    {
        byte[] data = message.ToBytes();
        socket.Send(data, data.Length, client.endPoint);
    }
}
