// Starts Drip in the game stand-in's Main scene the way the example does, for one test.
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Drip.Tests;

internal sealed class Session : System.IDisposable
{
    public const string Code = "76561190000000001";
    public readonly MelonHost Loader;
    public readonly string Save;

    public Session(string save = null, NetworkManager network = null, System.Action beforeLoad = null)
    {
        // With no save given, a new temporary directory is used. Passing an earlier session's path
        // reloads what that session saved.
        Save = save ?? System.IO.Directory.CreateTempSubdirectory("drip").FullName;
        MelonLogger.History.Clear();
        // The network manager is set before the loader starts, so the mod sees it from its first
        // callbacks. An offline manager is used unless the test supplies one.
        InstanceFinder.NetworkManager = network ?? NetworkManager.Offline(Code);
        Loader = new(typeof(Mod).Assembly);
        World.BuildMain(Save, Code);
        // The hook runs after the world is built but before the mod is told the scene loaded, so
        // tests can reshape the scene it will first see.
        beforeLoad?.Invoke();
        Loader.SceneLoaded(1, "Main");
        Frames(2);
    }

    public void Frames(int count)
    {
        // Each frame advances 1/60 s, so 60 frames equal one second of game time.
        for (int i = 0; i < count; i++) Loader.Frame(1f / 60f, World.Update);
    }

    public void Hold(KeyCode key, int frames)
    {
        Input.Press(key);
        Frames(frames);
        Input.Release(key);
        // One more frame lets the mod observe the release before the caller continues.
        Frames(1);
    }

    public void Look(float yaw)
    {
        GameInput.CameraAxis = new Vector2(yaw, 0f);
        Frames(1);
    }

    public static void Equip(string id)
    {
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        // The item is added only if no hotbar slot already holds it, so repeated calls do not
        // duplicate it.
        var slot = inventory.hotbarSlots.FirstOrDefault(s => s.ItemInstance?.Definition.ID == id);
        if (slot == null)
        {
            inventory.AddItemToInventory(Registry.GetItem(id).GetDefaultInstance(1));
            slot = inventory.hotbarSlots.First(s => s.ItemInstance?.Definition.ID == id);
        }
        inventory.Equip(slot);
    }

    /// <summary>
    /// Only active objects whose MeshFilter has a mesh are included.
    /// </summary>
    public static List<Mesh> Meshes(string name) => Object.Live.OfType<GameObject>()
        .Where(o => o.name == name && o.activeInHierarchy && o.GetComponent<MeshFilter>()?.sharedMesh != null)
        .Select(o => o.GetComponent<MeshFilter>().sharedMesh).ToList();

    /// <summary>Vertices of Drip's paint whose colour is still visible.</summary>
    public static int Paint() => Meshes("Drip pigment").Sum(m => ((Color32[])m.colors32).Count(c => c.a > 0));

    public static bool Playing(string clip) =>
        Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip.name == clip);

    public static bool Logged(string text) => MelonLogger.History.Any(line => line.Contains(text));

    public void Dispose()
    {
        // Every key is released so no held input leaks into the next test, then the scene, loader
        // and network are torn down in that order.
        foreach (KeyCode key in System.Enum.GetValues<KeyCode>()) Input.Release(key);
        Loader.SceneUnloaded(1, "Main");
        World.UnloadMain();
        Loader.Quit();
        InstanceFinder.NetworkManager?.Shutdown();
    }
}
