// Stand-in for the game the mod is loaded into (its Il2Cpp types under Il2CppScheduleOne): the
// singletons, player, inventory, camera, registry, shops, settings, input prompts and spray
// surfaces as plain state, plus World, which builds the Main scene that the real game would load
// and runs the game's own per-frame work (networking and mouse look).
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// World.BuildMain fills the scene singletons, the local player, the camera, the inventory and
    /// the map, and subscribes AddPeer to peer changes once, so building twice does not add a
    /// second handler; UnloadMain sets those singletons back to null. Between the two, World.Update
    /// polls the network each frame, turns GameInput.CameraAxis times the look sensitivity into yaw
    /// and pitch with pitch clamped to ±89 degrees, and then clears the axis.
    /// </summary>
    public static class GameInput
    {
        public static bool IsTyping { get; set; }

        /// <summary>Mouse movement this frame, in look units; the host sets it.</summary>
        public static Vector2 CameraAxis { get; set; }
    }

    public sealed class Registry
    {
        private readonly System.Collections.Generic.Dictionary<string, ItemDefinition> items = [];

        public static Registry Instance { get; } = new();

        public System.Collections.Generic.IEnumerable<ItemDefinition> Items => items.Values;

        public void AddToRegistry(ItemDefinition item) => items[item.ID.ToLowerInvariant()] = item;

        public static ItemDefinition GetItem(string id) =>
            Instance.items.TryGetValue(id.ToLowerInvariant(), out ItemDefinition item) ? item : null;
    }

    /// <summary>Builds and clears the Main scene and runs the game's frame work.</summary>
    public static class World
    {
        /// <summary>The stores that sell tools; the mod looks them up by these names.</summary>
        public static readonly string[] Stores = ["Handy Hank's Hardware", "Dan's Hardware", "Gas-Mart (West)"];

        public static void BuildMain(string saveFolder, string playerCode)
        {
            GameObject game = new("@Game");
            LoadManager load = game.AddComponent<LoadManager>();
            load.LoadedGameFolderPath = saveFolder;
            load.IsGameLoaded = true;
            LoadManager.Instance = load;
            SaveManager.Instance = game.AddComponent<SaveManager>();
            Settings.Instance = game.AddComponent<Settings>();
            HUD.Instance = game.AddComponent<HUD>();

            InputPromptsManager prompts = game.AddComponent<InputPromptsManager>();
            prompts._inputPromptsUI = new GameObject("InputPrompts").AddComponent<InputPromptsUI>();
            foreach (string path in new[] { "<Mouse>/leftButton", "<Mouse>/rightButton", "<Keyboard>/z", "<Keyboard>/shift", "<Keyboard>/e" })
                prompts._bindingDataList.Add(new InputPromptsBindingData { ControlPath = path });
            InputPromptsManager.Instance = prompts;

            NetworkManager network = InstanceFinder.NetworkManager;
            GameObject body = new("Player_Local");
            body.transform.position = new Vector3(0f, 0f, 0f);
            Player player = body.AddComponent<Player>();
            player.PlayerCode = playerCode;
            player.Connection = network?.ClientManager.Connection;
            Player.Local = player;
            Player.PlayerList.Clear();
            Player.PlayerList.Add(player);
            if (network != null)
            {
                foreach (NetworkConnection peer in network.ServerManager.Clients.Values.Where(c => c.ClientId != 0 && c.Authenticated))
                    AddPeer(peer.ClientId, peer.PlayerCode, true);
                network.PeerChanged -= AddPeer;
                network.PeerChanged += AddPeer;
            }

            GameObject eyes = new("Camera");
            eyes.transform.SetParent(body.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            PlayerCamera camera = body.AddComponent<PlayerCamera>();
            camera.Camera = eyes.AddComponent<Camera>();
            PlayerSingleton<PlayerCamera>.Instance = camera;
            PlayerInventory inventory = body.AddComponent<PlayerInventory>();
            PlayerSingleton<PlayerInventory>.Instance = inventory;

            // A wall 2 m ahead, the floor, and a graffiti board to the right with a game spray on it.
            Box("Map/Wall", new Vector3(0f, 1.5f, 2f), new Vector3(6f, 3f, 0.2f));
            Box("Map/Floor", new Vector3(0f, -0.1f, 0f), new Vector3(20f, 0.2f, 20f));
            GameObject board = Box("Map/GraffitiBoard", new Vector3(2.5f, 1.5f, 0f), new Vector3(0.2f, 2f, 3f));
            SpraySurface spray = board.AddComponent<SpraySurface>();
            GameObject corner = new("BottomLeft");
            corner.transform.SetParent(board.transform, false);
            // Surface pixels run along -x of this corner, so it faces the player standing at the origin.
            corner.transform.position = new Vector3(2.4f, 0.5f, -1.5f);
            corner.transform.rotation = Quaternion.LookRotation(Vector3.right);
            spray.BottomLeftPoint = corner.transform;
            spray.DrawingPaintedPixelCount = 1200;

            foreach (string store in Stores)
                new GameObject(store).AddComponent<ShopInterface>().ShopName = store;
        }

        private static GameObject Box(string path, Vector3 position, Vector3 size)
        {
            string[] names = path.Split('/');
            Transform parent = GameObject.Find("/" + names[0])?.transform ?? new GameObject(names[0]).transform;
            GameObject box = new(names[1]);
            box.transform.SetParent(parent, false);
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        private static void AddPeer(int id, string code, bool joined)
        {
            Player.PlayerList.RemoveAll(p => p != Player.Local && p.Connection?.ClientId == id);
            if (!joined || Player.Local == null) return;
            GameObject body = new("Player_" + code);
            Player player = body.AddComponent<Player>();
            player.PlayerCode = code;
            NetworkManager network = InstanceFinder.NetworkManager;
            player.Connection = network.ServerManager.Clients.TryGetValue(id, out NetworkConnection connection) ? connection : new NetworkConnection(id) { PlayerCode = code };
            Player.PlayerList.Add(player);
        }

        /// <summary>The game's own frame work before the mods run: the network, then mouse look.</summary>
        public static void Update()
        {
            InstanceFinder.NetworkManager?.Poll();
            if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;
            PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera.CanLook && GameInput.CameraAxis != Vector2.zero)
            {
                Vector2 look = GameInput.CameraAxis * Settings.Instance.LookSensitivity;
                camera.Yaw += look.x;
                camera.Pitch = Mathf.Clamp(camera.Pitch - look.y, -89f, 89f);
                camera.Camera.transform.localRotation = Quaternion.Euler(camera.Pitch, camera.Yaw, 0f);
            }
            GameInput.CameraAxis = Vector2.zero;
        }

        /// <summary>Destroys every scene object, as leaving Main does; registry items survive.</summary>
        public static void UnloadMain()
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(o => o.transform.parent == null).ToArray())
                if (Registry.Instance.Items.All(item => item.Equippable != root)) Object.Destroy(root);
            LoadManager.Instance = null;
            SaveManager.Instance = null;
            Settings.Instance = null;
            HUD.Instance = null;
            InputPromptsManager.Instance = null;
            PlayerSingleton<PlayerCamera>.Instance = null;
            PlayerSingleton<PlayerInventory>.Instance = null;
            Player.Local = null;
            Player.PlayerList.Clear();
        }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public static class PlayerSingleton<T> where T : Object
    {
        public static T Instance { get; set; }

        public static bool InstanceExists => Instance != null;
    }

    public sealed class Settings : MonoBehaviour
    {
        public static Settings Instance { get; set; }

        public static bool InstanceExists => Instance != null;

        public float LookSensitivity { get; set; } = 1f;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : MonoBehaviour
    {
        public static LoadManager Instance { get; set; }

        public static bool InstanceExists => Instance != null;

        public bool IsGameLoaded { get; set; }

        public string LoadedGameFolderPath { get; set; }
    }

    public sealed class SaveManager : MonoBehaviour
    {
        public static SaveManager Instance { get; set; }

        /// <summary>Raised as a save begins, before the game writes its own files.</summary>
        public static event System.Action SaveStarting;

        public void Save()
        {
            SaveStarting?.Invoke();
            string folder = LoadManager.Instance.LoadedGameFolderPath;
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Game.json"), "{\"SavedAt\":\"" + System.DateTime.UtcNow.ToString("O") + "\"}");
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public enum ELegalStatus { Legal, ControlledSubstance, LowSeverityDrug, ModerateSeverityDrug, HighSeverityDrug }

    public class ItemDefinition : Object
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public EItemCategory Category { get; set; }

        public int StackLimit { get; set; } = 10;

        public Sprite Icon { get; set; }

        public ELegalStatus legalStatus { get; set; }

        /// <summary>The view model prefab shown in hand while equipped.</summary>
        public GameObject Equippable { get; set; }

        public ItemInstance GetDefaultInstance(int quantity) => new(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; }

        public float ResellMultiplier { get; set; }

        public List<ShopListing.CategoryInstance> ShopCategories { get; set; }
    }

    public sealed class ItemInstance(ItemDefinition definition, int quantity) : Il2CppSystem.Object
    {
        public ItemDefinition Definition { get; } = definition;

        public int Quantity { get; set; } = quantity;
    }

    public sealed class HotbarSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; set; }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; set; }

        public static List<Player> PlayerList { get; } = new();

        public NetworkConnection Connection { get; set; }

        public string PlayerCode { get; set; }
    }

    public sealed class PlayerCamera : MonoBehaviour
    {
        public Camera Camera { get; set; }

        public List<string> activeUIElements { get; } = new();

        public bool CanLook { get; private set; } = true;

        public bool MouseFree { get; private set; }

        internal float Yaw, Pitch;

        public void SetCanLook(bool value) => CanLook = value;

        public void FreeMouse(bool resetAxes) => MouseFree = true;

        public void LockMouse(bool resetAxes) => MouseFree = false;
    }

    public sealed class PlayerInventory : MonoBehaviour
    {
        private HotbarSlot equipped;

        public PlayerInventory()
        {
            for (int i = 0; i < 8; i++) hotbarSlots.Add(new HotbarSlot());
        }

        public List<HotbarSlot> hotbarSlots { get; } = new();

        public bool EquippingEnabled { get; set; } = true;

        public ItemInstance EquippedItem => equipped?.ItemInstance;

        public int GetAmountOfItem(string id) =>
            hotbarSlots.Where(s => s.ItemInstance?.Definition.ID == id).Sum(s => s.ItemInstance.Quantity);

        public bool CanItemFitInInventory(ItemInstance item, int quantity) => hotbarSlots.Any(s => s.ItemInstance == null);

        public void AddItemToInventory(ItemInstance item)
        {
            HotbarSlot slot = hotbarSlots.FirstOrDefault(s => s.ItemInstance == null) ??
                throw new System.InvalidOperationException("Inventory full");
            slot.ItemInstance = item;
        }

        /// <summary>Equips the slot; null holsters whatever is held.</summary>
        public void Equip(HotbarSlot slot) => equipped = slot;
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class HUD : MonoBehaviour
    {
        public static HUD Instance { get; set; }

        public static bool InstanceExists => Instance != null;

        public bool CrosshairVisible { get; private set; } = true;

        public void SetCrosshairVisible(bool visible) => CrosshairVisible = visible;
    }
}

namespace Il2CppScheduleOne.UI.Input
{
    public sealed class InputPromptsBindingData : Il2CppSystem.Object
    {
        public string ControlPath { get; set; }
    }

    public sealed class InputPromptsManager : MonoBehaviour
    {
        public static InputPromptsManager Instance { get; set; }

        public static bool InstanceExists => Instance != null;

        public List<InputPromptsBindingData> _bindingDataList = new();

        public InputPromptsUI _inputPromptsUI;
    }

    public sealed class InputPromptsUI : MonoBehaviour
    {
        /// <summary>Each shown panel with its prompts as "label [controls]".</summary>
        public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> Panels = [];

        public bool AddPanel(string name, Transform parent) => Panels.TryAdd(name, []);

        public void RemovePanel(string name) => Panels.Remove(name);

        public void AddPrompt(string panel, string label, Color color, List<InputPromptsBindingData> bindings, bool hold, List<string> texts)
        {
            if (!Panels.TryGetValue(panel, out var prompts)) throw new System.InvalidOperationException("No panel " + panel);
            prompts.Add(label + " [" + string.Join(" + ", bindings.Select(b => b.ControlPath)) + "]");
        }
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public enum EShopCategory { Tools, Furniture, Lighting, Growing, Packaging, Ingredients, Consumable, Decoration }

    public sealed class ShopListing : Il2CppSystem.Object
    {
        public sealed class CategoryInstance : Il2CppSystem.Object
        {
            public EShopCategory Category { get; set; }
        }

        public StorableItemDefinition Item { get; set; }

        public float Price { get; set; }
    }

    public sealed class ShopInterface : MonoBehaviour
    {
        public string ShopName { get; set; }

        public List<ShopListing> Listings { get; } = new();
    }
}

namespace Il2CppScheduleOne.Graffiti
{
    public sealed class SpraySurface : MonoBehaviour
    {
        public Transform BottomLeftPoint { get; set; }

        /// <summary>The player drawing on it right now, if any.</summary>
        public Player CurrentEditor { get; set; }

        public int DrawingPaintedPixelCount { get; set; }

        public int Width { get; set; } = 450;

        public int Height { get; set; } = 300;

        public void CleanGraffiti()
        {
            DrawingPaintedPixelCount = 0;
            MelonLoader.MelonLogger.Msg("[Game] CleanGraffiti on " + gameObject.name);
        }
    }
}
