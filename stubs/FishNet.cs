// Stand-in for the game's FishNet networking: one NetworkManager that is a server and a client at
// once (offline or hosting on a loopback TCP port) or a guest joined to such a host. Broadcasts are
// framed on the socket with their type name and the bytes the registered GenericWriter produced,
// and are read back with GenericReader when NetworkManager.Poll runs on the frame loop.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        /// <summary>
        /// This can be set here, so the program installs the manager itself. In FishNet,
        /// InstanceFinder.NetworkManager is read-only and locates the manager on its own.
        /// </summary>
        public static NetworkManager NetworkManager { get; set; }
    }
}

namespace Il2CppFishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}

namespace Il2CppFishNet.Transporting
{
    /// <summary>
    /// Every send here ignores the channel: all traffic arrives in order, over TCP or the local
    /// queue. In FishNet, the Unreliable channel may drop or reorder messages.
    /// </summary>
    public enum Channel : byte { Reliable, Unreliable }
}

namespace Il2CppFishNet.Serializing
{
    public sealed class Writer
    {
        internal readonly System.IO.MemoryStream Buffer = new();

        public void WriteString(string value)
        {
            byte[] bytes = value == null ? null : System.Text.Encoding.UTF8.GetBytes(value);
            Buffer.Write(System.BitConverter.GetBytes(bytes?.Length ?? -1));
            if (bytes != null) Buffer.Write(bytes);
        }
    }

    public sealed class Reader(byte[] data)
    {
        private int position;

        public string ReadString()
        {
            int length = System.BitConverter.ToInt32(data, position);
            position += 4;
            if (length < 0) return null;
            if (length > data.Length - position) throw new System.IO.EndOfStreamException("String past the end of the packet.");
            string value = System.Text.Encoding.UTF8.GetString(data, position, length);
            position += length;
            return value;
        }
    }

    public static class GenericWriter<T>
    {
        public static Il2CppSystem.Action<Writer, T> Write;
    }

    public static class GenericReader<T>
    {
        public static Il2CppSystem.Func<Reader, T> Read;
    }
}

namespace Il2CppFishNet.Connection
{
    public sealed class NetworkConnection : Il2CppSystem.Object
    {
        internal Socket Socket;
        internal readonly List<byte> Pending = [];

        public NetworkConnection(int clientId) => ClientId = clientId;

        public int ClientId { get; internal set; }

        public bool Authenticated { get; internal set; }

        /// <summary>The player code this peer announced in the handshake.</summary>
        public string PlayerCode { get; internal set; }

        public bool IsActive => Socket == null || Socket.Connected;
    }
}

namespace Il2CppFishNet.Managing
{
    public sealed class ServerManager
    {
        internal readonly Dictionary<string, System.Action<NetworkConnection, byte[]>> Handlers = [];
        internal NetworkManager Manager;

        public Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> Clients { get; } = new();

        /// <summary>
        /// Registering replaces any handler already registered for the same type, unlike FishNet,
        /// which keeps several handlers per broadcast type. FishNet also refuses a broadcast that
        /// requires authentication when it comes from an unauthenticated client.
        /// </summary>
        public void RegisterBroadcast<T>(Il2CppSystem.Action<NetworkConnection, T> handler, bool requireAuthentication)
            where T : Il2CppSystem.Object =>
            // The authentication flag is left to the handler, which sees the connection.
            Handlers[typeof(T).FullName] = (connection, bytes) => handler.Invoke(connection, GenericReader<T>.Read.Invoke(new Reader(bytes)));

        /// <summary>
        /// This removes whatever handler the type has, not only the one passed in, whereas FishNet
        /// removes just the given handler.
        /// </summary>
        public void UnregisterBroadcast<T>(Il2CppSystem.Action<NetworkConnection, T> handler) => Handlers.Remove(typeof(T).FullName);

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated, Channel channel)
        {
            if (requireAuthenticated && !connection.Authenticated) return;
            Manager.Send(connection, NetworkManager.Kind.ToClient, typeof(T).FullName, Serialize(message));
        }

        internal static byte[] Serialize<T>(T message)
        {
            Writer writer = new();
            GenericWriter<T>.Write.Invoke(writer, message);
            return writer.Buffer.ToArray();
        }
    }

    public sealed class ClientManager
    {
        internal readonly Dictionary<string, System.Action<byte[]>> Handlers = [];
        internal NetworkManager Manager;

        public NetworkConnection Connection { get; internal set; }

        public void RegisterBroadcast<T>(Il2CppSystem.Action<T> handler) where T : Il2CppSystem.Object =>
            Handlers[typeof(T).FullName] = bytes => handler.Invoke(GenericReader<T>.Read.Invoke(new Reader(bytes)));

        public void UnregisterBroadcast<T>(Il2CppSystem.Action<T> handler) => Handlers.Remove(typeof(T).FullName);

        public void Broadcast<T>(T message, Channel channel) =>
            Manager.Send(Connection, NetworkManager.Kind.ToServer, typeof(T).FullName, ServerManager.Serialize(message));

        /// <summary>Sends a string broadcast of the given packet type without its registered writer, authenticated or not.</summary>
        public void SendRaw(System.Type packet, string text)
        {
            Writer writer = new();
            writer.WriteString(text);
            Manager.Send(Connection, NetworkManager.Kind.ToServer, packet.FullName, writer.Buffer.ToArray());
        }
    }

    public sealed class NetworkManager : Il2CppSystem.Object
    {
        internal enum Kind : byte { Hello, Welcome, ToServer, ToClient }

        private TcpListener listener;
        private readonly Queue<(NetworkConnection From, Kind Kind, string Type, byte[] Data)> local = new();
        private int nextClientId = 1;

        private NetworkManager(string code)
        {
            LocalCode = code;
            ServerManager = new ServerManager { Manager = this };
            ClientManager = new ClientManager { Manager = this };
        }

        public bool IsServer { get; private set; }

        public bool IsClient { get; private set; }

        public ServerManager ServerManager { get; }

        public ClientManager ClientManager { get; }

        public string LocalCode { get; }

        /// <summary>Raised on the frame loop when a peer completes the handshake or drops: id, code, joined.</summary>
        public event System.Action<int, string, bool> PeerChanged;

        /// <summary>Server and client in one process, as a single-player game runs; the local client is id 0.</summary>
        public static NetworkManager Offline(string code)
        {
            NetworkManager manager = new(code) { IsServer = true, IsClient = true };
            manager.ClientManager.Connection = new NetworkConnection(0) { Authenticated = true, PlayerCode = code };
            manager.ServerManager.Clients[0] = manager.ClientManager.Connection;
            return manager;
        }

        /// <summary>Offline plus a loopback listener for guests.</summary>
        public static NetworkManager Host(string code, IPAddress address, int port)
        {
            if (!IPAddress.IsLoopback(address)) throw new System.ArgumentException("The stand-in only listens on loopback.");
            NetworkManager manager = Offline(code);
            manager.listener = new TcpListener(address, port);
            manager.listener.Start();
            return manager;
        }

        /// <summary>A guest: connects, then waits unauthenticated until the host's welcome.</summary>
        public static NetworkManager Join(string code, IPAddress address, int port, bool handshake = true)
        {
            NetworkManager manager = new(code) { IsClient = true };
            Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            socket.Connect(address, port);
            manager.ClientManager.Connection = new NetworkConnection(-1) { Socket = socket };
            if (handshake) manager.Send(manager.ClientManager.Connection, Kind.Hello, code, []);
            return manager;
        }

        internal void Send(NetworkConnection to, Kind kind, string type, byte[] data)
        {
            if (to.Socket == null)
            {
                // The host's own client: delivered on the next poll, as a loopback transport would.
                local.Enqueue((to, kind, type, data));
                return;
            }
            byte[] name = System.Text.Encoding.UTF8.GetBytes(type);
            using System.IO.MemoryStream frame = new();
            frame.Write(System.BitConverter.GetBytes(1 + 4 + name.Length + data.Length));
            frame.WriteByte((byte)kind);
            frame.Write(System.BitConverter.GetBytes(name.Length));
            frame.Write(name);
            frame.Write(data);
            to.Socket.Send(frame.ToArray());
        }

        /// <summary>Accepts guests and delivers everything received; runs once per frame.</summary>
        public void Poll()
        {
            while (listener != null && listener.Pending())
            {
                Socket socket = listener.AcceptSocket();
                socket.NoDelay = true;
                NetworkConnection guest = new(nextClientId++) { Socket = socket };
                ServerManager.Clients[guest.ClientId] = guest;
            }
            while (local.Count > 0)
            {
                var (from, kind, type, data) = local.Dequeue();
                Deliver(from, kind, type, data);
            }
            var connections = new List<NetworkConnection>(ServerManager.Clients.Values);
            if (!IsServer) connections.Add(ClientManager.Connection);
            foreach (NetworkConnection connection in connections)
                if (connection.Socket is { Connected: true }) Receive(connection);
        }

        private void Receive(NetworkConnection connection)
        {
            try
            {
                while (connection.Socket.Available > 0)
                {
                    byte[] chunk = new byte[connection.Socket.Available];
                    int read = connection.Socket.Receive(chunk);
                    connection.Pending.AddRange(chunk[..read]);
                }
                bool closed = connection.Socket.Poll(0, SelectMode.SelectRead) && connection.Socket.Available == 0;
                while (connection.Pending.Count >= 4)
                {
                    int length = System.BitConverter.ToInt32([.. connection.Pending.GetRange(0, 4)]);
                    if (connection.Pending.Count < 4 + length) break;
                    byte[] frame = [.. connection.Pending.GetRange(4, length)];
                    connection.Pending.RemoveRange(0, 4 + length);
                    int nameLength = System.BitConverter.ToInt32(frame, 1);
                    Deliver(connection, (Kind)frame[0], System.Text.Encoding.UTF8.GetString(frame, 5, nameLength), frame[(5 + nameLength)..]);
                }
                if (closed) Drop(connection);
            }
            catch (SocketException)
            {
                Drop(connection);
            }
        }

        private void Drop(NetworkConnection connection)
        {
            connection.Socket.Close();
            connection.Authenticated = false;
            ServerManager.Clients.Remove(connection.ClientId);
            PeerChanged?.Invoke(connection.ClientId, connection.PlayerCode, false);
        }

        private void Deliver(NetworkConnection from, Kind kind, string type, byte[] data)
        {
            switch (kind)
            {
                case Kind.Hello when IsServer:
                    from.PlayerCode = type;
                    from.Authenticated = true;
                    Send(from, Kind.Welcome, LocalCode, System.BitConverter.GetBytes(from.ClientId));
                    PeerChanged?.Invoke(from.ClientId, from.PlayerCode, true);
                    break;
                case Kind.Welcome when !IsServer:
                    from.ClientId = System.BitConverter.ToInt32(data);
                    from.Authenticated = true;
                    from.PlayerCode = LocalCode;
                    // The host is client 0 on its own side.
                    PeerChanged?.Invoke(0, type, true);
                    break;
                case Kind.ToServer when IsServer:
                    if (ServerManager.Handlers.TryGetValue(type, out var serverHandler)) serverHandler(from, data);
                    break;
                case Kind.ToClient when IsClient:
                    if (ClientManager.Handlers.TryGetValue(type, out var clientHandler)) clientHandler(data);
                    break;
            }
        }

        public void Shutdown()
        {
            listener?.Stop();
            foreach (NetworkConnection connection in ServerManager.Clients.Values) connection.Socket?.Close();
            ClientManager.Connection?.Socket?.Close();
        }
    }
}
