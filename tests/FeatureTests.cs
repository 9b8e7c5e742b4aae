// One short test per feature of Drip, each through Drip.Mod as the host starts it.
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using Xunit;

namespace Drip.Tests;

public class FeatureTests
{
    [Fact]
    public void ItemsAreRegisteredWithIconsAndViewModels()
    {
        using Session game = new();
        foreach (string id in new[] { "dripcan", "dripsponge" })
        {
            var item = (StorableItemDefinition)Registry.GetItem(id);
            Assert.True(item.Icon.texture.width > 0 && item.BasePurchasePrice > 0 && item.Equippable != null);
        }
    }

    [Fact]
    public void BothHardwareStoresSellBothItems()
    {
        using Session game = new();
        foreach (string store in new[] { "Handy Hank's Hardware", "Dan's Hardware" })
        {
            ShopInterface shop = Object.FindObjectsOfType<ShopInterface>().Single(s => s.ShopName == store);
            // Order sorts the listed IDs, so a store may list the two items in either order but
            // must list each exactly once and nothing else.
            Assert.Equal(["dripcan", "dripsponge"], shop.Listings.Select(l => l.Item.ID).Order());
        }
    }

    [Fact]
    public void SprayingMarksTheWallAndHisses()
    {
        using Session game = new();
        Session.Equip("dripcan");
        Input.Press(KeyCode.Mouse0);
        // Press keeps the button held until Release, so all 20 frames see the trigger down.
        game.Frames(20);
        Assert.True(Session.Playing("Drip mist"));
        Input.Release(KeyCode.Mouse0);
        game.Frames(2);
        // The mark is checked two frames after release, so it must outlast the stroke and not just
        // exist while spraying.
        Assert.Contains(Session.Meshes("Drip pigment"), m => m.vertices.Length > 0);
    }

    [Fact]
    public void WetPaintRunsDownAndStops()
    {
        using Session game = new();
        Session.Equip("dripcan");
        game.Hold(KeyCode.Mouse0, 60);
        int released = Session.Paint();
        // Paint is counted at release, then after 600 frames, then after 120 more: the first rise
        // shows the paint kept running after the stroke ended, and the equal last two counts show
        // the run has stopped.
        game.Frames(600);
        int settled = Session.Paint();
        game.Frames(120);
        Assert.True(settled > released);
        Assert.Equal(settled, Session.Paint());
    }

    [Fact]
    public void PickerChangesTheNextMarksColour()
    {
        using Session game = new();
        Session.Equip("dripcan");
        Input.Press(KeyCode.Mouse1);
        game.Frames(2);
        // The hue bar's third from the top is green; GUI y 466 is screen y 614.
        Input.mousePosition = new Vector3(1090f, 1080f - 466f);
        // The right button stays held while the left one clicks the hue bar; the colour is then
        // tested on a fresh stroke made after the right button is released.
        game.Hold(KeyCode.Mouse0, 2);
        Input.Release(KeyCode.Mouse1);
        game.Frames(2);
        game.Hold(KeyCode.Mouse0, 10);
        Color32 ink = Session.Meshes("Drip pigment").SelectMany(m => (Color32[])m.colors32).First();
        // Green must outweigh both red and blue in the first vertex colour of the new mark.
        Assert.True(ink.g > ink.r && ink.g > ink.b);
    }

    [Fact]
    public void SpongeWipesPaintAndLeavesWaterAndSuds()
    {
        using Session game = new();
        Session.Equip("dripcan");
        game.Hold(KeyCode.Mouse0, 10);
        Session.Equip("dripsponge");
        game.Frames(2);
        Input.Press(KeyCode.Mouse0);
        // The sponge is held for 120 frames over the earlier mark; the sound, water and suds are
        // checked while it is still held, and the emptied paint and returned crosshair only after
        // release.
        game.Frames(120);
        Assert.True(Session.Playing("Drip wet sponge"));
        Assert.NotEmpty(Session.Meshes("Drip water"));
        Assert.NotEmpty(Session.Meshes("Drip suds"));
        Input.Release(KeyCode.Mouse0);
        game.Frames(2);
        Assert.Equal(0, Session.Paint());
        Assert.True(Il2CppScheduleOne.UI.HUD.Instance.CrosshairVisible);
    }

    [Fact]
    public void SpongeScrubsTheGamesSprayAfterASecond()
    {
        using Session game = new();
        game.Look(90f);
        Session.Equip("dripsponge");
        game.Frames(2);
        Input.Press(KeyCode.Mouse0);
        // The clean must not be logged within the first 30 frames of wiping but must be logged by
        // frame 90, so the scrub needs sustained wiping.
        game.Frames(30);
        Assert.False(Session.Logged("CleanGraffiti"));
        game.Frames(60);
        Assert.True(Session.Logged("CleanGraffiti on GraffitiBoard"));
    }

    [Fact]
    public void UndoRemovesTheLastStrokeAndRedoBringsItBack()
    {
        using Session game = new();
        Session.Equip("dripcan");
        game.Hold(KeyCode.Mouse0, 10);
        int painted = Session.Paint();
        // Z alone undoes the stroke, and Z with Left Shift held redoes it, so the count must
        // return exactly to its value from before the undo.
        game.Hold(KeyCode.Z, 1);
        Assert.Equal(0, Session.Paint());
        Input.Press(KeyCode.LeftShift);
        game.Hold(KeyCode.Z, 1);
        Input.Release(KeyCode.LeftShift);
        Assert.Equal(painted, Session.Paint());
    }

    [Fact]
    public void PaintSavedWithTheGameComesBackAfterARestart()
    {
        string save;
        Vector3[] before;
        using (Session game = new())
        {
            save = game.Save;
            Session.Equip("dripcan");
            game.Hold(KeyCode.Mouse0, 10);
            SaveManager.Instance.Save();
            // Vertices are captured before the first session is disposed; the second session,
            // built on the same save folder, must rebuild identical vertices in the same order.
            before = Session.Meshes("Drip pigment").SelectMany(m => (Vector3[])m.vertices).ToArray();
        }
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(save, "Modded", "Drip", "Drip.bin")));
        using (new Session(save))
            Assert.Equal(before, Session.Meshes("Drip pigment").SelectMany(m => (Vector3[])m.vertices));
    }

    [Fact]
    public void HostAndGuestShareStrokes()
    {
        // The port is spread by process ID so that concurrent test runs rarely collide; for
        // example, process 12345 uses port 47345.
        int port = 47000 + System.Environment.ProcessId % 1000;
        using Session host = new(network: NetworkManager.Host(Session.Code, System.Net.IPAddress.Loopback, port));
        Session.Equip("dripcan");
        host.Hold(KeyCode.Mouse0, 10);
        // The guest is the example in its own process: it joins, looks at the board and sprays.
        var guest = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            ArgumentList = { System.IO.Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), "--save", System.IO.Directory.CreateTempSubdirectory("drip").FullName,
                "--join", "127.0.0.1:" + port, "--player", "76561190000000002" },
            RedirectStandardInput = true, RedirectStandardOutput = true,
        });
        guest.StandardInput.Write("wait 2\nlook 90 0\nequip dripcan\ndown mouse0\nframes 10\nup mouse0\nwait 3\nshow\nquit\n");
        guest.StandardInput.Close();
        // Standard output is read in the background before the loop, so a full pipe buffer cannot
        // stall the guest while the host waits for it to exit.
        var output = guest.StandardOutput.ReadToEndAsync();
        while (!guest.HasExited)
        {
            // The host keeps stepping frames about every 16 ms while the guest runs, so it can
            // answer the guest's join and strokes.
            host.Frames(1);
            System.Threading.Thread.Sleep(16);
        }
        host.Frames(2);
        Assert.Contains("Drip pigment at (0.00, 1.50, 2.00)", output.GetAwaiter().GetResult());
        Assert.Contains(Object.Live.OfType<GameObject>(), o => o.name == "Drip pigment" && o.transform.position.x == 2.5f);
    }

    [Fact]
    public void PromptsFollowTheHeldToolAndTheLanguage()
    {
        using Session game = new();
        var panels = InputPromptsManager.Instance._inputPromptsUI.Panels;
        Session.Equip("dripsponge");
        game.Frames(2);
        Assert.Contains(panels["drip.tools"], p => p.StartsWith("Wipe"));
        Session.Equip("dripcan");
        game.Frames(2);
        var can = panels["drip.tools"];
        Assert.DoesNotContain(can, p => p.StartsWith("Wipe"));
        // Setting the current language again still raises L10n.Changed, so NotSame checks that the
        // panel list was rebuilt, not that its text changed.
        WelteNia.Localization.L10n.SetLanguage("English");
        game.Frames(1);
        Assert.NotSame(can, panels["drip.tools"]);
    }

    [Fact]
    public void AnErrorStopsTheModAndUnloadingClearsTheScene()
    {
        string save = System.IO.Directory.CreateTempSubdirectory("drip").FullName;
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(save, "Modded", "Drip"));
        // A save file that is not valid Drip data makes the mod stop for that scene when the
        // session loads it.
        System.IO.File.WriteAllText(System.IO.Path.Combine(save, "Modded", "Drip", "Drip.bin"), "Junk");
        using Session game = new(save);
        Assert.True(Session.Logged("Drip stopped in this scene"));
        Session.Equip("dripcan");
        game.Frames(5);
        Assert.Empty(Session.Meshes("Button"));
        // The stop is logged exactly once, even though frames keep running after it.
        Assert.Single(MelonLoader.MelonLogger.History, line => line.Contains("Drip stopped"));

        using Session working = new();
        Session.Equip("dripcan");
        working.Hold(KeyCode.Mouse0, 10);
        // Unloading the scene must remove both the pigment meshes and any Button meshes that the
        // working mod made.
        working.Loader.SceneUnloaded(1, "Main");
        Assert.Empty(Session.Meshes("Drip pigment"));
        Assert.Empty(Session.Meshes("Button"));
    }
}
