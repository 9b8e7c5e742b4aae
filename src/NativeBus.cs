/*
 * Carries short text messages between the host and clients over FishNet broadcasts whose packet
 * objects are empty Il2Cpp types, while the text travels outside them in static slots. A sender
 * stores the text in an outgoing slot. The writer installed by ConfigureSerializers takes it from
 * that slot during the broadcast, and on receipt the reader stores the decoded text in an incoming
 * slot that the broadcast handler then consumes. Sending calls Start first, and each send refuses
 * to begin while its outgoing slot is occupied. Subscribers to HostReceived and ClientReceived get
 * each accepted message, including messages the host addresses to itself.
 */
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using System.Linq;
using System.Reflection;

namespace Drip;

/// <summary>
/// Empty marker type for client-to-host broadcasts; the pointer constructor wraps an existing
/// native object and the parameterless one creates a new injected instance.
/// </summary>
[RegisterTypeInIl2Cpp]
[Il2CppImplements(typeof(Il2CppFishNet.Broadcast.IBroadcast))]
public sealed class DripClientPacket : Il2CppSystem.Object {
    public DripClientPacket(nint pointer) : base(pointer) { }
    public DripClientPacket() : base(ClassInjector.DerivedConstructorPointer<DripClientPacket>())
        => ClassInjector.DerivedConstructorBody(this);
}

/// <summary>
/// Host-to-client counterpart of DripClientPacket, equally without fields.
/// </summary>
[RegisterTypeInIl2Cpp]
[Il2CppImplements(typeof(Il2CppFishNet.Broadcast.IBroadcast))]
public sealed class DripHostPacket : Il2CppSystem.Object {
    public DripHostPacket(nint pointer) : base(pointer) { }
    public DripHostPacket() : base(ClassInjector.DerivedConstructorPointer<DripHostPacket>())
        => ClassInjector.DerivedConstructorBody(this);
}

public static class NativeBus {
    /// <summary>
    /// Upper bound on message length in UTF-16 characters (65,536), checked before sending and
    /// again after reading.
    /// </summary>
    private const int MaximumPacketLength = 64 * 1024;
    /// <summary>
    /// Manager whose handlers are currently registered, or null when stopped; Start compares its
    /// native pointer to detect a different manager.
    /// </summary>
    private static NetworkManager _manager;
    private static bool _serializersReady;
    /// <summary>
    /// Converted delegates are kept so Stop can unregister the same instances that Start
    /// registered, and they are created only once.
    /// </summary>
    private static Il2CppSystem.Action<NetworkConnection, DripClientPacket> _serverReceiver;
    private static Il2CppSystem.Action<DripHostPacket> _clientReceiver;
    private static Il2CppSystem.Action<Writer, DripClientPacket> _clientWriter;
    private static Il2CppSystem.Func<Reader, DripClientPacket> _clientReader;
    private static Il2CppSystem.Action<Writer, DripHostPacket> _hostWriter;
    private static Il2CppSystem.Func<Reader, DripHostPacket> _hostReader;
    /// <summary>
    /// Hand-off slots between senders, serializers and receive handlers; each is cleared as soon as
    /// it is read.
    /// </summary>
    private static string _outgoingClient, _outgoingHost, _incomingClient, _incomingHost;
    private static MethodInfo _sendToConnection;
    public static event System.Action<int, string> HostReceived;
    public static event System.Action<string> ClientReceived;
    public static bool IsHost => InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.IsServer;
    /// <summary>
    /// A host always counts as connected, a client only once its own connection is authenticated.
    /// </summary>
    public static bool IsConnected {
        get {
            var manager = InstanceFinder.NetworkManager;
            if (manager == null) return false;
            if (manager.IsServer) return true;
            var connection = manager.ClientManager.Connection;
            return manager.IsClient && connection != null && connection.Authenticated;
        }
    }
    /// <summary>
    /// Falls back to -1 when there is no local player or it has no connection.
    /// </summary>
    public static int LocalPeerId => Il2CppScheduleOne.PlayerScripts.Player.Local?.Connection?.ClientId ?? -1;
    public static string LocalPlayerId => Il2CppScheduleOne.PlayerScripts.Player.Local?.PlayerCode ?? "";
    /// <summary>
    /// Linear search of the player list by client id; returns an empty string when nothing matches
    /// or the matching player has no code.
    /// </summary>
    public static string PeerPlayerId(int peerId) {
        var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        for (var i = 0; players != null && i < players.Count; i++) {
            var player = players[i];
            if (player != null && player.Connection != null && player.Connection.ClientId == peerId)
                return player.PlayerCode ?? "";
        }
        return "";
    }

    public static bool Start() {
        var manager = InstanceFinder.NetworkManager;
        if (manager == null) return false;
        // The same native manager means the handlers are already registered, so repeated calls
        // return true without re-registering.
        if (_manager != null && _manager.Pointer == manager.Pointer) return true;
        // Registrations on a previous manager are removed before binding to the new one.
        Stop();
        ConfigureSerializers();
        _serverReceiver ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<NetworkConnection, DripClientPacket>>(
            (System.Action<NetworkConnection, DripClientPacket>)ReceiveClient);
        _clientReceiver ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<DripHostPacket>>(
            (System.Action<DripHostPacket>)ReceiveHost);

        // The true argument is FishNet's authentication requirement for incoming client
        // broadcasts; ReceiveClient still checks authentication itself.
        manager.ServerManager.RegisterBroadcast<DripClientPacket>(_serverReceiver, true);
        try {
            manager.ClientManager.RegisterBroadcast<DripHostPacket>(_clientReceiver);
        } catch {
            // Undoes the server registration so a failed Start leaves nothing half registered;
            // _manager stays null, so the next Start tries again.
            manager.ServerManager.UnregisterBroadcast<DripClientPacket>(_serverReceiver);
            throw;
        }

        _manager = manager;
        MelonLogger.Msg("[Drip/Net] authenticated broadcast handlers registered.");
        return true;
    }

    public static void Stop() {
        if (_manager == null) return;
        // _manager is cleared first, so the bus counts as stopped even if unregistering below
        // fails and is only logged.
        var manager = _manager; _manager = null;
        try { manager.ServerManager.UnregisterBroadcast<DripClientPacket>(_serverReceiver); }
        catch (System.Exception ex) { MelonLogger.Warning("[Drip/Net] server unregister failed: " + ex); }
        try { manager.ClientManager.UnregisterBroadcast<DripHostPacket>(_clientReceiver); }
        catch (System.Exception ex) { MelonLogger.Warning("[Drip/Net] client unregister failed: " + ex); }
        // Dropping the slots discards any payload left over from an unfinished send or receive.
        _incomingClient = _incomingHost = _outgoingClient = _outgoingHost = null;
    }

    public static void SendToHost(string packet) {
        CheckPacket(packet);
        if (!Start() || !IsConnected) throw new System.InvalidOperationException("Drip host transport is not connected.");
        // The host delivers its own message straight to HostReceived under its own client id,
        // without touching the network.
        if (IsHost) { DispatchHost(LocalPeerId, packet); return; }
        // A non-null slot means a send is already in progress, for example a handler sending from
        // inside a serializer call.
        if (_outgoingClient != null) throw new System.InvalidOperationException("Overlapping Drip client serialization.");
        _outgoingClient = packet;
        // Broadcast runs the installed writer, which takes the text from _outgoingClient; the
        // finally clears the slot even if the writer never ran or the send threw.
        try { _manager.ClientManager.Broadcast(new DripClientPacket(), Channel.Reliable); }
        finally { _outgoingClient = null; }
    }

    public static void SendToPeer(int peerId, string packet) {
        CheckPacket(packet);
        if (!Start() || !IsHost) throw new System.InvalidOperationException("Only the Drip host can send peer state.");
        // A message addressed to the host's own id goes straight to ClientReceived.
        if (peerId == LocalPeerId) { DispatchClient(packet); return; }
        if (!_manager.ServerManager.Clients.TryGetValue(peerId, out var connection) || connection == null || !connection.Authenticated)
            throw new System.InvalidOperationException("Drip peer is absent or unauthenticated: " + peerId);
        if (_outgoingHost != null) throw new System.InvalidOperationException("Overlapping Drip host serialization.");
        _outgoingHost = packet;
        try {
            // Finds the generic Broadcast(NetworkConnection, T, bool, Channel) overload by its
            // signature; Single throws when none or several match, and the result is cached once
            // found.
            _sendToConnection ??= _manager.ServerManager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Single(method => { var parameters = method.GetParameters(); return method.Name == "Broadcast"
                    && method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1
                    && parameters.Length == 4 && parameters[0].ParameterType == typeof(NetworkConnection)
                    && parameters[1].ParameterType.IsGenericParameter
                    && parameters[2].ParameterType == typeof(bool) && parameters[3].ParameterType == typeof(Channel); });
            // The true argument is the same authentication requirement used at registration,
            // applied to this single connection.
            _sendToConnection.MakeGenericMethod(typeof(DripHostPacket))
                .Invoke(_manager.ServerManager, new object[] { connection, new DripHostPacket(), true, Channel.Reliable });
        } finally { _outgoingHost = null; }
    }

    /// <summary>
    /// Runs once per process; FishNet serializes each packet type through the static GenericWriter
    /// and GenericReader delegates assigned below.
    /// </summary>
    private static void ConfigureSerializers() {
        if (_serializersReady) return;
        _clientWriter = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Writer, DripClientPacket>>(
            (System.Action<Writer, DripClientPacket>)((writer, _) => writer.WriteString(TakeOutgoing(ref _outgoingClient))));
        // The slot is cleared before reading so that if ReadPacket throws on a bad length, no
        // earlier payload remains for ReceiveClient to pick up.
        _clientReader = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<Reader, DripClientPacket>>(
            (System.Func<Reader, DripClientPacket>)(reader => { _incomingClient = null; _incomingClient = ReadPacket(reader); return new DripClientPacket(); }));
        _hostWriter = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Writer, DripHostPacket>>(
            (System.Action<Writer, DripHostPacket>)((writer, _) => writer.WriteString(TakeOutgoing(ref _outgoingHost))));
        _hostReader = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<Reader, DripHostPacket>>(
            (System.Func<Reader, DripHostPacket>)(reader => { _incomingHost = null; _incomingHost = ReadPacket(reader); return new DripHostPacket(); }));
        GenericWriter<DripClientPacket>.Write = _clientWriter;
        GenericReader<DripClientPacket>.Read = _clientReader;
        GenericWriter<DripHostPacket>.Write = _hostWriter;
        GenericReader<DripHostPacket>.Read = _hostReader;
        _serializersReady = true;
    }

    /// <summary>
    /// Hands out the prepared text exactly once; a write with nothing prepared, or a second write
    /// for the same send, throws.
    /// </summary>
    private static string TakeOutgoing(ref string slot) {
        var packet = slot ?? throw new System.InvalidOperationException("Drip serialization has no prepared packet.");
        slot = null; return packet;
    }

    private static string ReadPacket(Reader reader) {
        var packet = reader.ReadString();
        CheckPacket(packet);
        return packet;
    }

    /// <summary>
    /// Accepts 1 to 65,536 characters: null, an empty string or a 65,537-character string throw
    /// ArgumentException.
    /// </summary>
    private static void CheckPacket(string packet) {
        if (packet == null || packet.Length == 0 || packet.Length > MaximumPacketLength)
            throw new System.ArgumentException("Invalid Drip packet length.");
    }

    /// <summary>
    /// The slot is read and cleared before any check, so a rejected packet's text cannot be picked
    /// up with the next packet.
    /// </summary>
    private static void ReceiveClient(NetworkConnection connection, DripClientPacket _) {
        var packet = _incomingClient; _incomingClient = null;
        if (packet == null) { MelonLogger.Error("[Drip/Net] client packet has no managed payload."); return; }
        if (!IsHost) { MelonLogger.Warning("[Drip/Net] rejected client packet: this machine is not the host."); return; }
        if (connection == null || !connection.Authenticated) { MelonLogger.Warning("[Drip/Net] rejected unauthenticated client packet."); return; }
        // The sender is identified by the connection's ClientId, the same id SendToPeer takes.
        DispatchHost(connection.ClientId, packet);
    }

    /// <summary>
    /// Runs on clients; the host's own messages never arrive here because SendToPeer delivers them
    /// locally.
    /// </summary>
    private static void ReceiveHost(DripHostPacket _) {
        var packet = _incomingHost; _incomingHost = null;
        if (packet == null) { MelonLogger.Error("[Drip/Net] host packet has no managed payload."); return; }
        DispatchClient(packet);
    }

    private static void DispatchHost(int peerId, string packet) {
        // Walks a snapshot of the invocation list, so a failing handler is logged and the
        // remaining ones still run; with no subscribers nothing runs.
        foreach (System.Action<int, string> handler in HostReceived?.GetInvocationList() ?? System.Array.Empty<System.Delegate>()) {
            try { handler(peerId, packet); }
            catch (System.Exception ex) { MelonLogger.Error("[Drip/Net] host handler failed: " + ex); }
        }
    }

    private static void DispatchClient(string packet) {
        // Isolates handler failures in the same way as DispatchHost.
        foreach (System.Action<string> handler in ClientReceived?.GetInvocationList() ?? System.Array.Empty<System.Delegate>()) {
            try { handler(packet); }
            catch (System.Exception ex) { MelonLogger.Error("[Drip/Net] client handler failed: " + ex); }
        }
    }
}
