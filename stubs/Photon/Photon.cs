/*
 * Stand-in for the Photon client library, written from this project's callers: the members src/ calls
 * over plain UDP, one datagram a Message, an encoding the matchmaking server stand-in shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ExitGames.Client.Photon
{
    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
        void OnEvent(EventData eventData);
    }

    public enum DebugLevel : byte { OFF, ERROR, WARNING, INFO, ALL }
    public enum StatusCode { Connect, Disconnect, ExceptionOnConnect }
    public enum PeerStateValue : byte { Disconnected, Connecting, Connected }
    public enum ConnectionProtocol : byte { Udp }
    public enum MessageKind : byte { Connect, Accept, Disconnect, Operation, Response, Event }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public Dictionary<byte, object> Parameters;
    }

    public class EventData
    {
        public byte Code;
        public Dictionary<byte, object> Parameters;
    }

    public delegate byte[] SerializeMethod(object customObject);
    public delegate object DeserializeMethod(byte[] serializedCustomObject);

    // One datagram. A value is tagged 0 for null, 4 for an array, else by its key in types.
    public class Message
    {
        internal static readonly Dictionary<byte, Type> types = new Dictionary<byte, Type> { { 1, typeof(byte) }, { 2, typeof(int) }, { 3, typeof(string) } };
        internal static readonly Dictionary<byte, SerializeMethod> serializers = new Dictionary<byte, SerializeMethod>();
        internal static readonly Dictionary<byte, DeserializeMethod> deserializers = new Dictionary<byte, DeserializeMethod>();

        public MessageKind kind;
        public byte code;
        public short returnCode;
        public Dictionary<byte, object> parameters = new Dictionary<byte, object>();

        public byte[] ToBytes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            writer.Write(code);
            writer.Write(returnCode);
            writer.Write((byte)parameters.Count);
            foreach (KeyValuePair<byte, object> parameter in parameters)
            {
                writer.Write(parameter.Key);
                WriteValue(writer, parameter.Value);
            }
            return stream.ToArray();
        }

        public static Message FromBytes(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            Message message = new Message { kind = (MessageKind)reader.ReadByte(), code = reader.ReadByte(), returnCode = reader.ReadInt16() };
            for (int count = reader.ReadByte(); count > 0; count--)
            {
                message.parameters.Add(reader.ReadByte(), ReadValue(reader));
            }
            return message;
        }

        private static byte Tag(Type type)
        {
            return type.IsArray ? (byte)4 : types.FirstOrDefault(pair => pair.Value == type).Key;
        }

        private static void WriteValue(BinaryWriter writer, object value)
        {
            if (value is Enum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            byte tag = value == null ? (byte)0 : Tag(value.GetType());
            writer.Write(tag);
            if (tag == 1) writer.Write((byte)value);
            else if (tag == 2) writer.Write((int)value);
            else if (tag == 3) writer.Write((string)value);
            else if (tag == 4)
            {
                Array array = (Array)value;
                writer.Write(Tag(array.GetType().GetElementType()));
                writer.Write(array.Length);
                foreach (object element in array)
                {
                    WriteValue(writer, element);
                }
            }
            else if (tag != 0)
            {
                byte[] data = serializers[tag](value);
                writer.Write(data.Length);
                writer.Write(data);
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte tag = reader.ReadByte();
            switch (tag)
            {
                case 0: return null;
                case 1: return reader.ReadByte();
                case 2: return reader.ReadInt32();
                case 3: return reader.ReadString();
                case 4:
                    Type elementType;
                    if (!types.TryGetValue(reader.ReadByte(), out elementType)) elementType = typeof(object);
                    Array array = Array.CreateInstance(elementType, reader.ReadInt32());
                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(ReadValue(reader), i);
                    }
                    return array;
                default: return deserializers[tag](reader.ReadBytes(reader.ReadInt32()));
            }
        }
    }

    public class PhotonPeer
    {
        private readonly IPhotonPeerListener listener;
        protected readonly Queue<Message> outgoing = new Queue<Message>();
        private readonly Queue<Action> callbacks = new Queue<Action>();
        private UdpClient socket;
        private DateTime connectStarted;

        public PeerStateValue PeerState { get; private set; }

        /// <summary>
        /// This stub ignores protocolType and always sends its own UDP datagrams, whereas Photon's
        /// PhotonPeer chooses its transport from that argument.
        /// </summary>
        public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType)
        {
            this.listener = listener;
        }

        /// <summary>
        /// This stub checks only the type and overwrites a code that is already in use, whereas
        /// Photon returns false when either the type or the code is already registered.
        /// </summary>
        public static bool RegisterType(Type customType, byte code, SerializeMethod serializeMethod, DeserializeMethod constructor)
        {
            if (Message.types.ContainsValue(customType)) return false;
            Message.types[code] = customType;
            Message.serializers[code] = serializeMethod;
            Message.deserializers[code] = constructor;
            return true;
        }

        public bool Connect(string serverAddress, string applicationName)
        {
            if (PeerState != PeerStateValue.Disconnected) return false;
            string[] hostAndPort = serverAddress.Split(':');
            socket = new UdpClient();
            PeerState = PeerStateValue.Connecting;
            connectStarted = DateTime.Now;
            try
            {
                socket.Connect(hostAndPort[0], int.Parse(hostAndPort[1]));
                Send(new Message { kind = MessageKind.Connect, parameters = { { 0, applicationName } } });
            }
            catch (SocketException e)
            {
                Fail(e.Message);
            }
            return true;
        }

        public void Disconnect()
        {
            if (PeerState == PeerStateValue.Disconnected) return;
            PeerState = PeerStateValue.Disconnected;
            if (socket.Client.Connected) Send(new Message { kind = MessageKind.Disconnect });
            socket.Close();
            socket = null;
            Report(StatusCode.Disconnect);
        }

        public void SendOutgoingCommands()
        {
            while (PeerState == PeerStateValue.Connected && outgoing.Count > 0)
            {
                Send(outgoing.Dequeue());
            }
        }

        public void Service()
        {
            SendOutgoingCommands();
            while (socket != null && (socket.Available > 0 || socket.Client.Poll(0, SelectMode.SelectError)))
            {
                try
                {
                    IPEndPoint from = null;
                    Message message = Message.FromBytes(socket.Receive(ref from));
                    if (message.kind == MessageKind.Accept && PeerState == PeerStateValue.Connecting)
                    {
                        PeerState = PeerStateValue.Connected;
                        Report(StatusCode.Connect);
                    }
                    else if (message.kind == MessageKind.Disconnect) Disconnect();
                    else if (message.kind == MessageKind.Response)
                    {
                        callbacks.Enqueue(() => listener.OnOperationResponse(new OperationResponse { OperationCode = message.code, ReturnCode = message.returnCode, Parameters = message.parameters }));
                    }
                    else if (message.kind == MessageKind.Event)
                    {
                        callbacks.Enqueue(() => listener.OnEvent(new EventData { Code = message.code, Parameters = message.parameters }));
                    }
                }
                catch (SocketException e)
                {
                    Fail(e.Message);
                }
            }
            if (PeerState == PeerStateValue.Connecting && DateTime.Now - connectStarted > TimeSpan.FromSeconds(5))
            {
                Fail("No answer from the server within 5 seconds");
            }
            while (callbacks.Count > 0)
            {
                callbacks.Dequeue()();
            }
        }

        private void Send(Message message)
        {
            try
            {
                byte[] data = message.ToBytes();
                socket.Send(data, data.Length);
            }
            catch (SocketException e)
            {
                Fail(e.Message);
            }
        }

        private void Fail(string reason)
        {
            callbacks.Enqueue(() => listener.DebugReturn(DebugLevel.ERROR, reason));
            if (PeerState == PeerStateValue.Connecting) Report(StatusCode.ExceptionOnConnect);
            Disconnect();
        }

        private void Report(StatusCode statusCode)
        {
            callbacks.Enqueue(() => listener.OnStatusChanged(statusCode));
        }
    }
}

namespace ExitGames.Client.Photon.Lite
{
    public class LitePeer : PhotonPeer
    {
        public LitePeer(IPhotonPeerListener listener, ConnectionProtocol protocolType) : base(listener, protocolType)
        {
        }

        /// <summary>
        /// This stub ignores sendReliable and sends each operation as one unacknowledged UDP
        /// datagram, whereas Photon resends reliable commands until the server acknowledges them.
        /// </summary>
        public bool OpCustom(byte customOpCode, Dictionary<byte, object> customOpParameters, bool sendReliable)
        {
            outgoing.Enqueue(new Message { kind = MessageKind.Operation, code = customOpCode, parameters = customOpParameters ?? new Dictionary<byte, object>() });
            return true;
        }
    }
}
