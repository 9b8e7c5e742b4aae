// The rules, branches and error paths that the features rest on, in Paint, NativeBus and Mod.
using System.IO;
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Serializing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace Drip.Tests;

public class RuleTests
{
    /// <summary>Sprays one stroke and saves it; returns the save file.</summary>
    private static string Painted(Session game)
    {
        Session.Equip("dripcan");
        game.Hold(KeyCode.Mouse0, 10);
        Il2CppScheduleOne.Persistence.SaveManager.Instance.Save();
        return Path.Combine(game.Save, "Modded", "Drip", "Drip.bin");
    }

    [Fact]
    public void SaveFormatsLoadAndBadTagsStopTheMod()
    {
        string save, file;
        // The first session only produces a save. Its folder is kept so the later sessions reload
        // that same save instead of getting a fresh temporary directory.
        using (Session game = new()) { save = game.Save; file = Painted(game); }
        // Rewrites the Drip3 save as Drip1, whose strokes have no author and so become the local
        // player's: undo must then take them back.
        using (BinaryReader reader = new(File.OpenRead(file)))
        using (BinaryWriter writer = new(File.Create(file + ".old")))
        {
            // The writer mirrors the reader field by field. It copies the name table and mark
            // blocks as they are, and changes only the header and the per-stroke author.
            Assert.Equal("Drip3", reader.ReadString());
            writer.Write("Drip1");
            int names = reader.ReadInt32();
            writer.Write(names);
            for (int i = 0; i < names; i++) writer.Write(reader.ReadString());
            int strokes = reader.ReadInt32();
            writer.Write(strokes);
            for (int i = 0; i < strokes; i++)
            {
                // Drip3 stores an author string before each stroke's marks, and Drip1 has no
                // author. The string is read here only to skip it.
                reader.ReadString();
                int marks = reader.ReadInt32();
                writer.Write(marks);
                // Mark data is copied as opaque 36-byte blocks. The mark count read just above
                // sizes the copy, so 3 marks copy 108 bytes.
                writer.Write(reader.ReadBytes(marks * 36));
            }
        }
        // The rewritten file replaces the save only after both streams are closed by the end of
        // the using block.
        File.Move(file + ".old", file, true);
        using (Session game = new(save))
        {
            Assert.True(Session.Paint() > 0);
            Session.Equip("dripcan");
            // The strokes loaded from Drip1 now count as the local player's, so one undo must
            // clear all visible paint.
            game.Hold(KeyCode.Z, 1);
            Assert.Equal(0, Session.Paint());
        }
        // BinaryWriter puts a one-byte length prefix (5) before the header string, so bytes 1 to 5
        // are "Drip1". Overwriting index 5 turns the header into "Drip9", which the loader must
        // reject as an unknown format.
        File.WriteAllBytes(file, File.ReadAllBytes(file).Select((b, i) => i == 5 ? (byte)'9' : b).ToArray());
        using (new Session(save))
            Assert.True(Session.Logged("Drip stopped in this scene: System.IO.InvalidDataException: Unknown Drip format"));
    }

    /// <summary>
    /// Builds a Base64 stroke packet: a random GUID, the author, two Int32 header fields, the
    /// surface name, then the marks. Each mark is seven floats (a fixed position, the normal and
    /// the radius) followed by four bytes.
    /// </summary>
    private static string Packet(string author, string surface, params (Vector3 normal, float radius)[] marks)
    {
        using MemoryStream memory = new();
        using BinaryWriter writer = new(memory);
        writer.Write(System.Guid.NewGuid().ToByteArray());
        writer.Write(author);
        writer.Write(5);
        writer.Write(0);
        writer.Write(surface);
        foreach (var (normal, radius) in marks)
        {
            foreach (float f in new[] { 0.2f, -0.2f, -0.1f, normal.x, normal.y, normal.z, radius }) writer.Write(f);
            writer.Write(new byte[] { 200, 10, 10, 255 });
        }
        writer.Flush();
        return System.Convert.ToBase64String(memory.ToArray());
    }

    [Fact]
    public void StrokePacketsFromPeersAreValidated()
    {
        using Session game = new();
        string file = Painted(game);
        string wall;
        // Reads past the format string and the name count, so the first entry of the name table
        // becomes the surface the later packets target.
        using (BinaryReader reader = new(File.OpenRead(file))) { reader.ReadString(); reader.ReadInt32(); wall = reader.ReadString(); }
        // Undoes the local stroke so that paint seen after the packets can come only from them.
        game.Hold(KeyCode.Z, 1);
        Vector3 back = new(0f, 0f, -1f);
        // A peer's packets count only after its "?"; here the host's own client is that peer.
        NativeBus.SendToHost("?");
        // Of these five packets the test expects two header failures (the foreign author and the
        // unknown surface). It expects two sample failures (a normal of length 2, and a radius of
        // 0.5). The last one is a mixed batch, because its marks carry one positive and one
        // negative radius.
        NativeBus.SendToHost(Packet("someone else", wall, (back, 0.03f)));
        NativeBus.SendToHost(Packet(Session.Code, wall, (Vector3.up * 2f, 0.03f)));
        NativeBus.SendToHost(Packet(Session.Code, wall, (back, 0.5f)));
        NativeBus.SendToHost(Packet(Session.Code, wall, (back, 0.03f), (back, -0.119f)));
        NativeBus.SendToHost(Packet(Session.Code, "Map/Wall", (back, 0.03f)));
        // Two frames give the host time to handle the queued packets before paint is counted.
        game.Frames(2);
        Assert.Equal(0, Session.Paint());
        string[] failures = MelonLogger.History.Where(l => l.Contains("host handler failed")).ToArray();
        Assert.Equal(2, failures.Count(l => l.Contains("Invalid Drip stroke header")));
        Assert.Equal(2, failures.Count(l => l.Contains("Invalid Drip stroke sample")));
        Assert.Single(failures, l => l.Contains("Mixed paint and sponge batch"));
        // A well-formed packet from the same peer still paints, so the earlier rejections did not
        // block that peer.
        NativeBus.SendToHost(Packet(Session.Code, wall, (back, 0.03f)));
        game.Frames(2);
        Assert.True(Session.Paint() > 0);
    }

    [Fact]
    public void UndoTakesStrokesInOrderAndANewStrokeClearsRedo()
    {
        using Session game = new();
        Session.Equip("dripcan");
        game.Hold(KeyCode.Mouse0, 10);
        int first = Session.Paint();
        // Turning the camera makes the second stroke land somewhere else, so it adds visible paint
        // separate from the first.
        game.Look(20f);
        game.Hold(KeyCode.Mouse0, 10);
        game.Hold(KeyCode.Z, 1);
        Assert.Equal(first, Session.Paint());
        game.Hold(KeyCode.Z, 1);
        Assert.Equal(0, Session.Paint());
        // Painting after both undos must empty the redo history.
        game.Hold(KeyCode.Mouse0, 10);
        int third = Session.Paint();
        Input.Press(KeyCode.LeftShift);
        // Shift+Z asks for redo. Because the new stroke cleared the history, the paint count must
        // stay at the third stroke's value.
        game.Hold(KeyCode.Z, 1);
        Input.Release(KeyCode.LeftShift);
        Assert.Equal(third, Session.Paint());
    }

    [Fact]
    public void PacketLengthsAreBoundedAndFailingHandlersAreIsolated()
    {
        using Session game = new();
        string seen = null;
        System.Action<int, string> failing = (_, _) => throw new System.InvalidOperationException("boom");
        System.Action<int, string> recording = (_, packet) => seen = packet;
        NativeBus.HostReceived += failing;
        NativeBus.HostReceived += recording;
        try
        {
            Assert.Throws<System.ArgumentException>(() => NativeBus.SendToHost(""));
            Assert.Throws<System.ArgumentException>(() => NativeBus.SendToHost(null));
            // 65536 characters is the largest packet accepted; one more must throw.
            Assert.Throws<System.ArgumentException>(() => NativeBus.SendToHost(new string('x', 65537)));
            NativeBus.SendToHost(new string('x', 65536));
            // The recording handler runs after the throwing one, so reaching it shows a failing
            // handler does not stop the others.
            Assert.Equal(65536, seen.Length);
            Assert.True(Session.Logged("[Drip/Net] host handler failed: System.InvalidOperationException: boom"));
        }
        finally
        {
            NativeBus.HostReceived -= failing;
            NativeBus.HostReceived -= recording;
        }
    }

    [Fact]
    public void GuestsCannotActAsHostOverlapOrSendUnauthenticated()
    {
        // The port depends on the process ID so parallel runs differ. For example, ID 12345 gives
        // 48000 + 345 = 48345, always within 48000 to 48999.
        int port = 48000 + System.Environment.ProcessId % 1000;
        NetworkManager host = NetworkManager.Host(Session.Code, System.Net.IPAddress.Loopback, port);
        NetworkManager guest = NetworkManager.Join("76561190000000002", System.Net.IPAddress.Loopback, port);
        // This client is created with a final argument of false. Its "?" below must be rejected as
        // unauthenticated.
        NetworkManager stranger = NetworkManager.Join("76561190000000003", System.Net.IPAddress.Loopback, port, false);
        try
        {
            MelonLogger.History.Clear();
            InstanceFinder.NetworkManager = host;
            NativeBus.Start();
            stranger.ClientManager.SendRaw(typeof(DripClientPacket), "?");
            // Both managers are polled 20 times with 10 ms pauses, which gives the host about 200
            // ms to receive and reject the stranger's packet.
            for (int i = 0; i < 20; i++)
            {
                host.Poll();
                guest.Poll();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(Session.Logged("[WARNING] [Drip/Net] rejected unauthenticated client packet."));

            InstanceFinder.NetworkManager = guest;
            // A guest must not send to peers, since that is only the host's role.
            Assert.Throws<System.InvalidOperationException>(() => NativeBus.SendToPeer(0, "!"));
            var write = GenericWriter<DripClientPacket>.Write;
            System.Exception inner = null;
            // The wrapped serializer calls SendToHost again while the first send is still
            // serializing. It records the exception that call throws, then performs the real
            // write.
            GenericWriter<DripClientPacket>.Write = new Il2CppSystem.Action<Writer, DripClientPacket>((writer, packet) =>
            {
                inner = Record.Exception(() => NativeBus.SendToHost("again"));
                write.Invoke(writer, packet);
            });
            try { NativeBus.SendToHost("first"); }
            finally { GenericWriter<DripClientPacket>.Write = write; }
            Assert.Equal("Overlapping Drip client serialization.", inner?.Message);
        }
        finally
        {
            NativeBus.Stop();
            InstanceFinder.NetworkManager = null;
            foreach (NetworkManager manager in new[] { host, guest, stranger }) manager.Shutdown();
        }
    }

    [Fact]
    public void ShopsAreRetriedEveryThreeSecondsUntilAStoreExists()
    {
        using Session game = new(beforeLoad: () =>
        {
            // Every shop is destroyed before the scene load, so the mod starts with no store to
            // add listings to.
            foreach (ShopInterface shop in Object.FindObjectsOfType<ShopInterface>().ToArray()) Object.Destroy(shop.gameObject);
        });
        // At 60 frames per second the session has run about 1 second when the store appears.
        game.Frames(60);
        ShopInterface store = new GameObject("Dan's Hardware").AddComponent<ShopInterface>();
        store.ShopName = "Dan's Hardware";
        // At about 2.7 seconds (162 frames) no retry has happened yet, so the new store is still
        // empty.
        game.Frames(100);
        Assert.Empty(store.Listings);
        // By about 3.7 seconds (222 frames) the three-second retry has run and added two listings.
        game.Frames(60);
        Assert.Equal(2, store.Listings.Count);
    }

    [Fact]
    public void TheCanDoesNothingWhileTypingInUIOrWithEquippingDisabled()
    {
        using Session game = new();
        Session.Equip("dripcan");
        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Each blocker is applied alone and undone before the next, so every attempt tests one
        // condition.
        foreach (var (block, unblock) in new (System.Action, System.Action)[]
        {
            (() => GameInput.IsTyping = true, () => GameInput.IsTyping = false),
            (() => camera.activeUIElements.Add("Phone"), () => camera.activeUIElements.Clear()),
            (() => inventory.EquippingEnabled = false, () => inventory.EquippingEnabled = true),
        })
        {
            block();
            game.Hold(KeyCode.Mouse0, 10);
            unblock();
            Assert.Equal(0, Session.Paint());
        }
        // One idle frame after the last unblock, before the control stroke checks that the can
        // works again.
        game.Frames(1);
        game.Hold(KeyCode.Mouse0, 10);
        Assert.True(Session.Paint() > 0);
    }
}
