// Does MelonLoader's part for Drip: builds the game's Main scene in the stand-in, loads the mod,
// and runs frames while reading commands from standard input (see README).
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Input;
using MelonLoader;
using UnityEngine;

// Returns the argument that follows the first occurrence of name. When name is absent, or is the
// last argument, the fallback is used, so "--save" given alone keeps the default folder.
string Option(string name, string fallback) =>
    args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
// Made absolute once, so every later load command rebuilds the scene from the same folder.
string save = System.IO.Path.GetFullPath(Option("--save", "save"));
string code = Option("--player", "76561190000000001");
string host = Option("--host", null), join = Option("--join", null);
(System.Net.IPAddress, int) Endpoint(string text) =>
    (System.Net.IPAddress.Parse(text[..text.LastIndexOf(':')]), int.Parse(text[(text.LastIndexOf(':') + 1)..]));

InstanceFinder.NetworkManager = host != null ? NetworkManager.Host(code, Endpoint(host).Item1, Endpoint(host).Item2)
    : join != null ? NetworkManager.Join(code, Endpoint(join).Item1, Endpoint(join).Item2, !args.Contains("--no-handshake"))
    : NetworkManager.Offline(code);
MelonHost loader = new(typeof(Drip.Mod).Assembly);
// The scene is built first and only then reported as loaded, under index 1 and the name "Main".
// The load command repeats the same pair in the same order.
World.BuildMain(save, code);
loader.SceneLoaded(1, "Main");
// One frame is a sixtieth of a second. Each frame hands this step and World.Update to the loader,
// and World.Update polls the network and applies mouse look.
const float Step = 1f / 60f;
void Frames(int count)
{
    for (int i = 0; i < count; i++) loader.Frame(Step, World.Update);
}
// Two frames run before the first command is read, as the load command does after rebuilding the
// scene.
Frames(2);

string line;
// Reading stops when standard input ends; the loader then quits and the network shuts down after
// the loop, just as with the quit command.
while ((line = System.Console.ReadLine()) != null)
{
    // Splitting drops empty entries, so repeated spaces between words don't create empty
    // arguments.
    string[] word = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are skipped without being echoed.
    if (word.Length == 0 || word[0].StartsWith('#')) continue;
    // Each command is echoed with a "> " prefix, so the output shows which command produced the
    // lines that follow it.
    System.Console.WriteLine("> " + line);
    switch (word[0])
    {
        // A key stays held across frames until a matching "up" command releases it.
        case "down": Input.Press(Key(word[1])); break;
        case "up": Input.Release(Key(word[1])); break;
        // The look axis lasts only one frame: World.Update turns it into yaw and pitch and then
        // zeroes it, so a frame is run right away. For example, "look 10 0" adds 10 times
        // LookSensitivity to the yaw.
        case "look": GameInput.CameraAxis = new Vector2(float.Parse(word[1]), float.Parse(word[2])); Frames(1); break;
        // Commands give y from the top of the screen, while mousePosition counts from the bottom,
        // so y is flipped. If Screen.height were 1080, "cursor 100 0" would give (100, 1080).
        case "cursor": Input.mousePosition = new Vector3(float.Parse(word[1]), Screen.height - float.Parse(word[2])); break;
        case "equip": Equip(word[1]); break;
        // Equipping null holsters the held item and leaves the inventory as it is.
        case "holster": PlayerSingleton<PlayerInventory>.Instance.Equip(null); break;
        case "frames": Frames(int.Parse(word[1])); break;
        case "wait":
            // Seconds are turned into whole frames, rounding down: "wait 0.5" runs 30 frames, and
            // anything under one step runs none. After each frame the loop sleeps 16 ms, so the
            // wait also takes about that long in real time.
            for (int i = (int)(float.Parse(word[1]) / Step); i > 0; i--, System.Threading.Thread.Sleep(16)) Frames(1);
            break;
        case "save": SaveManager.Instance.Save(); break;
        // The scene objects are destroyed before the loader is told the scene has unloaded.
        case "unload": World.UnloadMain(); loader.SceneUnloaded(1, "Main"); break;
        case "load": World.BuildMain(save, code); loader.SceneLoaded(1, "Main"); Frames(2); break;
        // With no argument the language goes back to English.
        case "language": WelteNia.Localization.L10n.SetLanguage(word.Length > 1 ? word[1] : "English"); break;
        // The words after "raw" are joined with single spaces, so runs of spaces in the input come
        // through as one.
        case "raw": InstanceFinder.NetworkManager.ClientManager.SendRaw(typeof(Drip.DripClientPacket), string.Join(' ', word.Skip(1))); break;
        case "show": Show(); break;
        // Returning here skips the shutdown after the loop, so the loader quits and the network
        // shuts down only once.
        case "quit": loader.Quit(); InstanceFinder.NetworkManager.Shutdown(); return;
        default: System.Console.WriteLine("Unknown command " + word[0]); break;
    }
}
loader.Quit();
InstanceFinder.NetworkManager.Shutdown();

// Three short names are mapped by hand. Any other name is parsed case-insensitively as a KeyCode,
// so "w" gives KeyCode.W. An unknown name throws, and since nothing catches it, the program ends.
static KeyCode Key(string name) => name switch
{
    "mouse0" => KeyCode.Mouse0, "mouse1" => KeyCode.Mouse1, "shift" => KeyCode.LeftShift,
    _ => System.Enum.Parse<KeyCode>(name, true),
};

// Puts one of the registry's items into a free hotbar slot, as buying it would, and equips it.
static void Equip(string id)
{
    PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
    // An item already on the hotbar is equipped again rather than added a second time.
    var slot = inventory.hotbarSlots.FirstOrDefault(s => s.ItemInstance?.Definition.ID == id);
    if (slot == null)
    {
        // An id the registry doesn't know throws before anything is added to the inventory.
        var item = Registry.GetItem(id) ?? throw new System.ArgumentException("No item " + id);
        inventory.AddItemToInventory(item.GetDefaultInstance(1));
        // This finds the slot that was just filled. If the inventory is full, AddItemToInventory
        // has already thrown.
        slot = inventory.hotbarSlots.First(s => s.ItemInstance?.Definition.ID == id);
    }
    inventory.Equip(slot);
}

static void Show()
{
    System.Console.WriteLine("== scene");
    // Only active objects that have a mesh or a collider are listed, so empty parent objects are
    // left out.
    foreach (GameObject o in Object.Live.OfType<GameObject>().Where(o => o.activeInHierarchy))
    {
        Mesh mesh = o.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null && o.GetComponent<Collider>() == null) continue;
        Color32[] colours = mesh?.colors32;
        // At most three distinct vertex colours are shown.
        string shade = colours == null || colours.Length == 0 ? "" : " colours " + string.Join(" ", colours.Distinct().Take(3));
        System.Console.WriteLine($"  {o.name} at {o.transform.position}" + (mesh == null ? "" : $" mesh {mesh.vertices.Length} vertices{shade}"));
    }
    System.Console.WriteLine("== items");
    foreach (var item in Registry.Instance.Items.OfType<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>())
        System.Console.WriteLine($"  {item.ID} \"{item.Name}\" ${item.BasePurchasePrice} icon {item.Icon?.texture.width}x{item.Icon?.texture.height} view model {item.Equippable?.name} tools {item.ShopCategories?.Count ?? 0}");
    System.Console.WriteLine("== shops");
    foreach (var shop in Object.FindObjectsOfType<Il2CppScheduleOne.UI.Shop.ShopInterface>())
        System.Console.WriteLine($"  {shop.ShopName}: " + string.Join(", ", shop.Listings.Select(l => l.Item.ID + " $" + l.Price)));
    System.Console.WriteLine("== prompts");
    // Prompts are printed only while the prompts manager exists, so nothing is listed after an
    // unload.
    if (InputPromptsManager.InstanceExists)
        foreach (var panel in InputPromptsManager.Instance._inputPromptsUI.Panels)
            System.Console.WriteLine($"  {panel.Key}: " + string.Join("; ", panel.Value));
    System.Console.WriteLine("== gui");
    // Identical GUI draws are grouped by kind and text and printed with their count.
    foreach (var draw in GUI.Draws.GroupBy(d => (d.Kind, d.Text)))
        System.Console.WriteLine($"  {draw.Count()} x {draw.Key.Kind} \"{draw.Key.Text}\"");
    System.Console.WriteLine("== sound");
    // Only sources that are playing are listed, so a tool sound that has faded to silence and
    // stopped does not appear.
    foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
        System.Console.WriteLine($"  {source.clip.name} on {source.gameObject.name} volume {source.volume:0.00} pitch {source.pitch:0.00}");
    PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
    // The camera line appears only while a player camera exists.
    if (camera != null) System.Console.WriteLine($"== camera can look {camera.CanLook}, mouse free {camera.MouseFree}, crosshair {Il2CppScheduleOne.UI.HUD.Instance?.CrosshairVisible}");
    // Each player is printed as "code#id". The id is blank when a player has no connection.
    System.Console.WriteLine("== players " + string.Join(", ", Player.PlayerList.Select(p => p.PlayerCode + "#" + p.Connection?.ClientId)));
}
