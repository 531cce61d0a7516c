/*
 * Codes and records that client and server share. A response carries the code of the request it
 * answers, so the two op-code enums share numbers.
 */
using System.IO;
using System.Linq;

namespace QuickgameData
{
    public enum QuickGameOpCode : byte { RequestRoom = 1, RequestJoinParty = 2, RequestDevRoom = 3, SetDevParams = 4, RequestCancel = 5 }
    public enum QuickgameOperationCodes : byte { MatchmakingCreateRoom = 1, MatchmakingJoin = 2, MatchmakingTestConnect = 3 }
    /// <summary>
    /// Only PlayerData is numbered and the rest count on from it, so MapName is 2, RoomTag 3,
    /// PartyData 4, Branch 5, PartyId 6 and DevPlayersToStart 7; inserting a member shifts every
    /// later code on the wire.
    /// </summary>
    public enum QuickGameOpParameterCode : byte { PlayerData = 1, MapName, RoomTag, PartyData, Branch, PartyId, DevPlayersToStart }
    public enum QuickgameEvents : byte { WaitEvent = 1, RoomFoundEvent = 2 }
    /// <summary>
    /// Ok is 0 and the rest count on from it: Waiting 1, GameFound 2, ServerError 3.
    /// </summary>
    public enum QuickgameStatus : byte { Ok = 0, Waiting, GameFound, ServerError }
    public enum RoomTag : byte { Default }

    public class PlayerData
    {
        public int userID;
        public string name;

        /// <summary>
        /// The cast throws InvalidCastException for anything but a PlayerData, and a null argument
        /// fails in Write on player.userID.
        /// </summary>
        public static byte[] Serialize(object customObject)
        {
            MemoryStream stream = new MemoryStream();
            Write(new BinaryWriter(stream), (PlayerData)customObject);
            return stream.ToArray();
        }

        public static object Deserialize(byte[] serializedCustomObject)
        {
            return Read(new BinaryReader(new MemoryStream(serializedCustomObject)));
        }

        internal static void Write(BinaryWriter writer, PlayerData player)
        {
            writer.Write(player.userID);
            // A null name is written as an empty string, so it comes back empty rather than null.
            writer.Write(player.name ?? "");
        }

        /// <summary>
        /// This reads the fields in the order Write wrote them: a 4-byte userID, then the
        /// length-prefixed name, so Ann takes 4 + 1 + 3 = 8 bytes. Read stops at the end of its
        /// record, so RoomData can read several players one after another from the same stream.
        /// </summary>
        internal static PlayerData Read(BinaryReader reader)
        {
            return new PlayerData { userID = reader.ReadInt32(), name = reader.ReadString() };
        }
    }

    public class RoomData
    {
        public string gameId;
        public string serverAddress;
        public string mapName;
        public PlayerData[] players;

        public override string ToString()
        {
            // This throws if players is null, and a room with no players lists no names.
            return "Room " + gameId + " on " + serverAddress + ", map " + mapName + ", players: " + string.Join(", ", players.Select(p => p.name));
        }

        public static byte[] Serialize(object customObject)
        {
            RoomData room = (RoomData)customObject;
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Deserialize must read the fields in this same order. BinaryWriter.Write(string)
            // throws on null, so gameId, serverAddress and mapName must all be set before
            // serializing.
            writer.Write(room.gameId);
            writer.Write(room.serverAddress);
            writer.Write(room.mapName);
            // The count comes before the records so that Deserialize can size its array first, and
            // two players give a 4-byte count followed by two records.
            writer.Write(room.players.Length);
            foreach (PlayerData player in room.players)
            {
                PlayerData.Write(writer, player);
            }
            return stream.ToArray();
        }

        public static object Deserialize(byte[] serializedCustomObject)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(serializedCustomObject));
            RoomData room = new RoomData { gameId = reader.ReadString(), serverAddress = reader.ReadString(), mapName = reader.ReadString() };
            room.players = new PlayerData[reader.ReadInt32()];
            for (int i = 0; i < room.players.Length; i++)
            {
                room.players[i] = PlayerData.Read(reader);
            }
            return room;
        }
    }
}
