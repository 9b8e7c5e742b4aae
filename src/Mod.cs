/*
 * Adds a paint can and a sponge as shop tools, then drives whichever one is equipped from the Main
 * scene's update loop. Tick registers the items, retries listing them at the hardware stores,
 * creates the Paint store, advances drips and suds, and aims along the camera ray. It then sprays
 * dabs that can collect into runs, or wipes with the sponge, which also scrubs the game's own
 * sprays. OnGUI draws the brush ring and the picker, whose hue, saturation, value, flow and cap
 * fields feed Ink and Radius. An exception in Tick or OnGUI sets failed, which halts the mod until
 * Main unloads, and ReleaseCan destroys every Unity object the mod created.
 */
namespace Drip;

using WelteNia;
using WelteNia.Localization;
using WelteNia.Requirements;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSystem.Collections.Generic;
using MelonLoader;
using S1API;
using S1API.Items;
using S1API.Items.Storable;
using S1API.Lifecycle;
using S1API.Shops;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

[SourceNotice("Drip by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-Drip, not decompiled code.")]
public sealed class Mod : MelonMod
{
    /// <summary>
    /// A shared generator used for the can's hiss noise, the sideways start of each drip and the
    /// scatter of suds bubbles.
    /// </summary>
    private readonly System.Random random = new();
    /// <summary>
    /// Store names passed to ShopManager.GetShopByName; a name that returns no shop is skipped, and
    /// listing waits until at least one is found.
    /// </summary>
    private static readonly string[] HardwareStores =
    [
        "Handy Hank's Hardware",
        "Dan's Hardware",
    ];

    /// <summary>
    /// Set only when the scene named Main loads; OnUpdate and OnGUI do nothing while it is false.
    /// </summary>
    private bool main;
    private bool registered;
    /// <summary>
    /// Latched by an exception in Tick or DrawTools, after which both stop running until Main
    /// unloads and clears it.
    /// </summary>
    private bool failed;
    private bool held;
    private bool spongeHeld;
    /// <summary>
    /// Set by undo and while the picker is open, and cleared only once the left button is up, so
    /// the press that closed the picker or followed Z does not start a stroke.
    /// </summary>
    private bool waitForRelease;
    private Paint paint;
    private GameObject can;
    private Transform nozzle;
    private ToolSound hiss;
    private AudioClip clip;
    private Material accent;
    private Texture2D spectrum;
    private Texture2D mix;
    private Texture2D ring;
    /// <summary>
    /// The camera whose look was turned off to show the picker; non-null means the picker is open
    /// and DrawTools draws it instead of the brush ring.
    /// </summary>
    private PlayerCamera picker;
    /// <summary>
    /// Brush ring radius in screen pixels, computed in Tick from the aimed distance; zero when
    /// nothing is under the aim.
    /// </summary>
    private float preview;
    private float noticeUntil;
    private string notice;
    /// <summary>
    /// The picker control the current left press grabbed: 0 none, 1 colour square, 2 hue bar, 3
    /// flow bar, 4 anywhere else, which is where cap buttons are hit.
    /// </summary>
    private int drag;
    private const string CanId = "dripcan";
    private const string SpongeId = "dripsponge";
    private const float CanPrice = 35f;
    private const float SpongePrice = 12f;
    /// <summary>
    /// Set while the sponge is pressed and camera look is frozen; non-null means DragAim steers the
    /// ray from mouse motion instead of the screen centre.
    /// </summary>
    private PlayerCamera dragCamera;
    /// <summary>
    /// Tangent-space offsets from the screen centre (x right, y up, in units of distance ahead);
    /// contact eases toward pointer each frame.
    /// </summary>
    private Vector2 pointer;
    private Vector2 contact;
    private Vector3 velocity;
    private Vector3 lastContact;
    private Collider lastSurface;
    /// <summary>
    /// Sponge speed smoothed to 0..1; it sets the foam interval and the scrub sound's pitch and
    /// volume.
    /// </summary>
    private float glide;
    private float turn;
    private float pressSpeed;
    /// <summary>
    /// 0 when the pad rests in the hand, 1 when fully pressed onto the surface; PlacePad blends
    /// pose, rotation and scale by it.
    /// </summary>
    private float reach;
    /// <summary>
    /// The pad's last pose on the surface, in camera-local space; it is kept after contact ends so
    /// the pad eases back from where it was.
    /// </summary>
    private Quaternion lastRotation;
    private Vector3 lastPosition;
    private Vector3 lastSize;
    private bool listed;
    /// <summary>
    /// Unscaled time of the next shop-listing attempt; zero means none has been tried yet this
    /// scene.
    /// </summary>
    private float nextShop;
    private GameObject sponge;
    private bool wiping;
    private ToolSound scrub;
    /// <summary>
    /// Until this time the scrub sound plays louder, refreshed whenever a wipe picks up colour.
    /// </summary>
    private float sudsUntil;
    /// <summary>
    /// Earliest time the next foam burst may spawn while the sponge is pressed and moving little.
    /// </summary>
    private float nextFoam;
    private float compression;
    private bool spraying;
    /// <summary>
    /// The last hit of the current stroke, used to bridge the gap to the next hit; reset to default
    /// by Stop so a new stroke never bridges to an old one.
    /// </summary>
    private RaycastHit previous;
    /// <summary>
    /// Seconds after its last dose that a wet patch is discarded; its paint amount fades linearly
    /// to zero over this span.
    /// </summary>
    private const float DryTime = 7f;
    /// <summary>
    /// Meshes, materials, textures, sprites and clips the mod creates; ReleaseCan destroys them
    /// all.
    /// </summary>
    private readonly System.Collections.Generic.List<UnityEngine.Object> modelAssets = new();
    /// <summary>
    /// SpraySurface instance IDs mapped to a Time.time before which SprayAt skips them, so a
    /// surface just cleaned is not scrubbed again at once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, float> cleaned = new();
    private readonly System.Collections.Generic.List<S1API.Items.ItemDefinition> goods = new();
    /// <summary>
    /// Picker state in HSV, each 0..1; the defaults give the starting can colour.
    /// </summary>
    private float hue = 0.96f;
    private float saturation = 0.9f;
    private float value = 1f;
    /// <summary>
    /// Flow, kept in 0.08..1 by the picker; it scales dab opacity, wet-paint dose and hiss volume.
    /// </summary>
    private float pressure = 0.8f;
    /// <summary>
    /// Index shared by caps and widths, so both arrays must keep the same length and order.
    /// </summary>
    private int cap = 1;
    private readonly string[] caps = { "Liner", "Classic", "Fat" };
    private readonly float[] widths = { 0.012f, 0.038f, 0.092f };
    private static readonly Color Mint = new(0.17f, 0.91f, 0.77f);

    /// <summary>
    /// Recomputed on every read, so the accent material and brush ring follow picker changes in the
    /// same frame.
    /// </summary>
    private Color Ink => Color.HSVToRGB(hue, saturation, value);

    public override void OnInitializeMelon()
    {
        Require.Check();
        // Hints(0) removes the panel and zeroes hintMode, so the next Tick rebuilds the prompts
        // with the new language.
        L10n.Changed += () => Hints(0);
        // Paint is written when the game starts saving, so it is stored with that save.
        GameLifecycle.OnSaveStart += SavePaint;
    }

    public override void OnSceneWasLoaded(int index, string name)
    {
        if (name == "Main") main = true;
    }

    public override void OnSceneWasUnloaded(int index, string name)
    {
        // Tears down all per-scene state so the next Main load starts fresh, including
        // re-registering and re-listing the items.
        if (name != "Main") return;
        main = registered = held = failed = spraying = false;
        listed = false;
        Hints(0);
        hintFailed = false;
        goods.Clear();
        nextShop = 0f;
        runs.Clear();
        wetPaint.Clear();
        spongeHeld = false;
        wiping = false;
        // Dropping the cached array makes ScrubSpray search for game sprays again in the next
        // scene.
        sprays = null;
        cleaned.Clear();
        StopSprayScrub();
        ClosePicker();
        // ReleaseCan runs first because ReleaseDrag inside it still calls paint.Contact; the field
        // is cleared before Dispose so nothing reaches a store that is being disposed.
        ReleaseCan();
        Paint previous = paint;
        paint = null;
        previous?.Dispose();
    }

    public override void OnApplicationQuit()
    {
        paint?.Dispose();
    }

    private void SavePaint()
    {
        // A failed save is logged and swallowed so the game's own save still goes ahead.
        try { paint?.Save(); }
        catch (System.Exception e) { LoggerInstance.Error("Drip paint was not saved: " + e); }
    }

    public override void OnUpdate()
    {
        if (!main || failed) return;

        try { Tick(); }
        catch (System.Exception e)
        {
            // Any error halts the mod for this scene: hints are removed, the picker is closed and
            // the tool models are destroyed.
            failed = true;
            held = false;
            Hints(0);
            LoggerInstance.Error("Drip stopped in this scene: " + e);
            ClosePicker();
            ReleaseCan();
        }
    }

    private void Tick()
    {
        // Runs once per Main scene, and before the load checks, so the items exist by the time the
        // game loads.
        if (!registered) RegisterItems();
        if (!LoadManager.InstanceExists) return;
        LoadManager load = LoadManager.Instance;
        if (!load.IsGameLoaded || !PlayerSingleton<PlayerInventory>.InstanceExists ||
            !PlayerSingleton<PlayerCamera>.InstanceExists) return;

        PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
        // Retried every 3 seconds until the stores exist; see ListInShops.
        if (!listed && Time.unscaledTime >= nextShop) ListInShops();

        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        Camera cam = camera.Camera;
        // Paint depends on a connected NativeBus with a local player ID, so nothing is created or
        // drawn before that.
        if (cam == null || !NativeBus.IsConnected || string.IsNullOrEmpty(NativeBus.LocalPlayerId)) return;
        if (NativeBus.IsHost && string.IsNullOrEmpty(load.LoadedGameFolderPath)) return;

        // Only the host gets a folder, under the save's Modded/Drip directory; clients pass null.
        string folder = NativeBus.IsHost
            ? System.IO.Path.Combine(load.LoadedGameFolderPath, "Modded", "Drip")
            : null;
        // Created once per scene and synced every frame before any paint work.
        paint ??= new(folder);
        paint.Sync();

        // Clamped so a hitch cannot push drips or bubbles far in one step; a 0.2 s frame is
        // treated as 0.06 s.
        float dt = Mathf.Min(0.06f, Time.deltaTime);
        // Drips and foam advance before the tool checks, so runs finish flowing and bubbles fade
        // even after the tool is put away.
        Flow(dt);
        UpdateFoam(cam.transform, dt);
        paint.Flush();

        bool focused = Application.isFocused;
        bool aiming = Input.GetMouseButton(1);
        bool wants = Input.GetMouseButton(0);
        Transform root = cam.transform;
        Ray ray = new(root.position, root.forward);
        // The tool works only when nothing is being typed, no game UI is open, the game is not
        // paused (dt > 0), equipping is allowed, the window has focus, and look is enabled unless
        // the mod itself froze it for the picker or a sponge drag.
        bool usable = !GameInput.IsTyping && camera.activeUIElements.Count == 0 &&
            dt > 0f && inv.EquippingEnabled && (camera.CanLook || picker != null || dragCamera != null) && focused;
        // When the tool is unusable the equipped ID counts as none, so everything below behaves as
        // if no tool is held.
        string current = usable ? inv.EquippedItem?.Definition?.ID : null;
        // Switching to or from the sponge drops any drag and resets the pad pose, so neither tool
        // inherits the other's stroke.
        if (spongeHeld != (current == SpongeId))
        {
            ReleaseDrag();
            reach = glide = compression = pressSpeed = 0f;
            lastSurface = null;
            Stop();
            ClosePicker();
            spongeHeld = current == SpongeId;
        }
        held = spongeHeld || current == CanId;
        // Hint modes: 0 none, 1 can, 2 sponge, 3 can with the picker open.
        Hints(!held ? 0 : spongeHeld ? 2 : aiming ? 3 : 1);
        if (spongeHeld) aiming = false;
        if (sponge != null && !spongeHeld) sponge.SetActive(false);
        if (can != null && spongeHeld) can.SetActive(false);
        if (!held)
        {
            ClosePicker();
            Stop();
            if (can != null) can.SetActive(false);
            return;
        }

        // Opening the picker frees the cursor and stops the camera from turning; ClosePicker
        // restores both.
        if (aiming && picker == null)
        {
            picker = camera;
            camera.SetCanLook(false);
            camera.FreeMouse(true);
        }
        if (!aiming) ClosePicker();
        // Z undoes and Shift+Z redoes; runs and wet patches are dropped first so drips do not keep
        // flowing onto paint that is gone.
        if (Input.GetKeyDown(KeyCode.Z))
        {
            runs.Clear();
            wetPaint.Clear();
            Stop();
            paint.Undo(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            waitForRelease = true;
        }
        if (aiming) waitForRelease = true;
        if (!wants) waitForRelease = false;
        // A stroke needs the left button held, no pending release and the picker closed.
        bool pressed = wants && !waitForRelease && !aiming;
        // The sponge aims through DragAim so a press can steer across the surface; the can aims
        // straight along the screen centre.
        bool touching = spongeHeld
            ? DragAim(camera, cam, ray, pressed, dt, out RaycastHit touched)
            : Targets.Aim(ray, out touched);
        float height = cam.pixelHeight;
        // Projects a world radius to pixels as height × r / (2d tan(fov/2)); at 1080 px, 60° and d
        // = 1 m the sponge's 0.119 m gives about 111 px.
        preview = touching
            ? height * (spongeHeld ? Paint.WipeRadius : Radius(touched.distance)) /
              (2f * touched.distance * Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f))
            : 0f;
        if (spongeHeld)
        {
            // The sponge removes Drip paint and times game sprays only while pressed on a target;
            // otherwise both strokes end.
            if (pressed && touching)
            {
                Wipe(touched);
                ScrubSpray(touched, dt);
            }
            else
            {
                Stop();
                StopSprayScrub();
            }
            // Called every frame, even when not pressed, so the pad can ease back into the hand.
            UpdateSponge(root, pressed && touching, touched, dt);
        }
        else
        {
            if (pressed && touching) Spray(touched, dt);
            else Stop();
            UpdateCan(root, pressed, dt);
        }
        // A second flush sends this frame's dabs and scrubs.
        paint.Flush();
    }

    // -- overlays ---------------------------------------------------------

    private void Notice(string text)
    {
        // Shown for two seconds below the crosshair by DrawTools.
        notice = text;
        noticeUntil = Time.unscaledTime + 2f;
    }

    private void ClosePicker()
    {
        if (picker == null) return;
        // Look and mouse lock come back only if no game UI opened in the meantime, so that UI
        // keeps its free cursor.
        if (picker.activeUIElements.Count == 0) { picker.LockMouse(true); picker.SetCanLook(true); }
        picker = null;
        drag = 0;
    }

    /// <summary>
    /// Fills a square texture by sampling a function at normalised coordinates where 0 and 1 fall
    /// on the edge pixels.
    /// </summary>
    private static Texture2D Texture(
        int size,
        System.Func<float, float, Color> sample)
    {
        Texture2D result = new(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                result.SetPixel(x, y, sample(x / (size - 1f), y / (size - 1f)));
        result.Apply();
        return result;
    }

    /// <summary>
    /// Reads an embedded resource under Drip.Art; a missing file throws, which ends in Tick's or
    /// OnGUI's catch and halts the mod for the scene.
    /// </summary>
    private static System.IO.Stream Asset(string name) =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Drip.Art." + name) ??
        throw new System.IO.FileNotFoundException(name);

    private Texture2D LoadImage(string name)
    {
        using System.IO.Stream stream = Asset(name);
        using System.IO.MemoryStream pixels = new();
        stream.CopyTo(pixels);
        // Added to modelAssets before decoding so it is destroyed even when the image fails to
        // load; Unity's LoadImage resizes the 2×2 placeholder to the image.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true);
        modelAssets.Add(texture);
        if (!ImageConversion.LoadImage(texture, pixels.ToArray()))
            throw new System.IO.InvalidDataException(name);
        texture.anisoLevel = 4;
        return texture;
    }

    private Sprite Icon(string file)
    {
        Texture2D texture = LoadImage(file);
        Sprite sprite = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new(0.5f, 0.5f));
        modelAssets.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Builds the model from a binary stream: a part count, then per part a name, a material index,
    /// a flag for parenting to moving rather than root, vertex and index counts, per-vertex
    /// position, normal and UV floats, and the triangle indices.
    /// </summary>
    private void LoadTool(
        string file,
        Transform root,
        Transform moving,
        Material[] materials)
    {
        using System.IO.BinaryReader r = new(Asset(file));
        int parts = r.ReadInt32();
        for (int p = 0; p < parts; p++)
        {
            // Layer 2 is Unity's Ignore Raycast layer, so the tool in front of the camera does not
            // block the aiming rays.
            GameObject piece = new(r.ReadString()) { layer = 2 };
            int texture = r.ReadByte();
            piece.transform.SetParent(r.ReadBoolean() ? moving : root, false);
            int vertices = r.ReadInt32(), triangles = r.ReadInt32();
            int[] tri = new int[triangles];
            Vector3[] position = new Vector3[vertices], normal = new Vector3[vertices];
            Vector2[] uv = new Vector2[vertices];
            for (int v = 0; v < vertices; v++)
            {
                position[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                normal[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            for (int t = 0; t < triangles; t++) tri[t] = r.ReadInt32();
            Mesh mesh = new() { name = piece.name };
            mesh.vertices = position;
            mesh.normals = normal;
            mesh.uv = uv;
            mesh.triangles = tri;
            mesh.RecalculateBounds();
            modelAssets.Add(mesh);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
            // The stored byte indexes the materials array, so the array order must match the mesh
            // file.
            renderer.sharedMaterial = materials[texture];
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }

    private void CreateCan(Transform camera)
    {
        can = new("Drip");
        can.transform.SetParent(camera, false);
        nozzle = new GameObject("Button").transform;
        nozzle.SetParent(can.transform, false);

        Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        Material Material(Color color, float gloss, float metal = 0f)
        {
            Material material = new(shader) { color = color };
            modelAssets.Add(material);
            material.SetFloat("_Smoothness", gloss);
            material.SetFloat("_Metallic", metal);
            return material;
        }

        // The accent material is kept so UpdateCan can recolour it with Ink every frame; its index
        // 3 must match Drip.mesh.
        accent = Material(Ink, 0.49f);
        Material label = Material(Color.white, 0.28f);
        Texture2D wrap = LoadImage("Wrap.png");
        label.mainTexture = wrap;
        if (label.HasProperty("_BaseMap")) label.SetTexture("_BaseMap", wrap);
        Material[] materials =
        [
            label,
            Material(new(0.82f, 0.85f, 0.94f), 0.65f, 0.58f),
            Material(new(0.14f, 0.1f, 0.24f), 0.5f),
            accent,
            Material(new(1f, 0.95f, 0.8f), 0.33f),
        ];

        LoadTool("Drip.mesh", can.transform, nozzle, materials);

        // One second of mono noise at 22050 Hz; each sample is the new white value minus 0.8 times
        // the last, scaled by 0.43, so it stays within about ±0.39.
        float[] noise = new float[22050];
        float filter = 0f;
        for (int i = 0; i < noise.Length; i++)
        {
            float white = (float)random.NextDouble() - 0.5f;
            noise[i] = (white - filter * 0.8f) * 0.43f;
            filter = white;
        }
        clip = AudioClip.Create("Drip mist", noise.Length, 1, 22050, false);
        if (!clip.SetData(noise, 0)) LoggerInstance.Warning("Drip hiss audio unavailable");
        // If SetData fails the warning is logged but the hiss is still built on the clip.
        hiss = new(can, clip);
    }

    private void ReleaseCan()
    {
        // Releases the sponge first, which also ends any drag, then destroys everything the mod
        // made.
        ReleaseSponge();
        foreach (UnityEngine.Object asset in modelAssets)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        modelAssets.Clear();
        // These fields are left set, but Unity's null comparison reports destroyed objects as
        // null, so DrawTools rebuilds ring, spectrum and mix on next use.
        foreach (UnityEngine.Object owned in new UnityEngine.Object[] { can, clip, mix, ring, spectrum })
            if (owned != null) UnityEngine.Object.Destroy(owned);
        can = null;
        // Forces DrawTools to rebuild the colour square the next time the picker opens.
        lastHue = -1f;
    }

    private void UpdateCan(Transform camera, bool down, float dt)
    {
        // The can is built lazily on the first frame it is held and parented to the camera.
        if (can == null) CreateCan(camera);
        if (!can.activeSelf) can.SetActive(true);
        accent.color = Ink;
        float bob = 0.002f * Mathf.Sin(Time.time * 3f);
        can.transform.localPosition = new(0.164f, -0.139f + bob, 0.309f);
        // The can tips further and the nozzle sinks 3 mm while pressed; the small sine term gives
        // an idle bob.
        can.transform.localRotation = Quaternion.Euler(down ? 12f : 5f, 23f, 14f);
        nozzle.localPosition = Vector3.up * (down ? -0.003f : 0f);
        // Wider caps hiss lower: pitch is 1.15, 1.02 and 0.89 for caps 0, 1 and 2.
        hiss.Source.pitch = 1.15f - cap * 0.13f;
        hiss.Update(down, 0.22f * pressure, 3f, dt);
    }

    private GUIStyle fill;

    private void Fill(Rect rect, Color color, Texture2D texture = null)
    {
        // One style is reused for every rectangle; the tint goes through GUI.color and is reset so
        // later GUI calls are not tinted.
        fill ??= new();
        fill.normal.background = texture ?? Texture2D.whiteTexture;
        fill.hover.background = fill.normal.background;
        GUI.color = color;
        GUI.Box(rect, "", fill);
        GUI.color = Color.white;
    }

    public override void OnGUI()
    {
        // Only Repaint events draw, and the picker reads the mouse inside DrawTools, so input is
        // sampled once per frame.
        if (!main || failed || Event.current.type != EventType.Repaint) return;
        Color saved = GUI.color;
        try { DrawTools(); }
        catch (System.Exception e)
        {
            failed = true;
            LoggerInstance.Error("Drip palette failed: " + e);
            ClosePicker();
            ReleaseCan();
        }
        finally { GUI.color = saved; }
    }

    private void DrawTools()
    {
        float x = Screen.width * 0.5f, y = Screen.height * 0.5f;
        if (noticeUntil > Time.unscaledTime) GUI.Box(new(x - 90f, y + 60f, 180f, 28f), notice);

        if (!held) return;
        // The ring's alpha peaks where the radius is 0.47 of the texture and fades to zero within
        // 2/128 on either side, giving a thin circle.
        if (ring == null)
            ring = Texture(128, (u, v) => new(1f, 1f, 1f,
                Mathf.Clamp01(2f - Mathf.Abs(new Vector2(u - 0.5f, v - 0.5f).magnitude - 0.47f) * 128f)));
        if (picker == null)
        {
            // During a sponge drag that is not wiping, a small ring marks the steered contact;
            // focal converts tangent offsets to pixels, and y is negated because GUI y grows
            // downward.
            if (dragCamera != null && !wiping)
            {
                float focal = y / Mathf.Tan(dragCamera.Camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
                Fill(new(x + contact.x * focal - 7f, y - contact.y * focal - 7f, 14f, 14f),
                    Color.white, ring);
            }
            if (preview > 0f && dragCamera == null)
            {
                // Radius is kept between 8 and 180 px and dimmed to 0.3 alpha while spraying or
                // wiping.
                float size = Mathf.Clamp(preview, 8f, 180f);
                Color brush = spongeHeld ? Mint : Ink;
                brush.a = spraying || wiping ? 0.3f : 0.86f;
                Fill(new(x - size, y - size, size * 2f, size * 2f), brush, ring);
            }
            return;
        }
        if (spectrum == null) spectrum = Texture(128, (_, v) => Color.HSVToRGB(1f - v, 1f, 1f));

        float left = x - 150f, top = y - 174f;
        Fill(new(left - 16f, top - 16f, 332f, 350f), new(0.045f, 0.05f, 0.07f, 0.97f));
        GUI.Label(new(left, top, 230f, 25f), "DRIP     /     " + L10n.T(caps[cap]));
        Fill(new(left + 242f, top, 58f, 20f), Ink);
        Rect color = new(left, top + 34f, 258f, 198f);
        Rect hueBar = new(left + 270f, top + 34f, 30f, 198f);
        Rect flow = new(left, top + 250f, 300f, 22f);
        Vector2 cursor = Event.current.mousePosition;
        // The control is chosen on the first frame of a press, so dragging outside it keeps
        // adjusting it, with the clamps below holding values in range.
        if (!Input.GetMouseButton(0)) drag = 0;
        else if (drag == 0) drag = color.Contains(cursor)
            ? 1
            : hueBar.Contains(cursor)
                ? 2
                : flow.Contains(cursor) ? 3 : 4;
        if (drag == 1)
        {
            // Example: a cursor 129 px into the 258 px square gives saturation 0.5.
            saturation = Mathf.Clamp01((cursor.x - left) / color.width);
            value = 1f - Mathf.Clamp01((cursor.y - color.y) / color.height);
        }
        if (drag == 2) hue = Mathf.Clamp01((cursor.y - hueBar.y) / hueBar.height);
        // Flow is never below 0.08, so spraying always lays some paint.
        if (drag == 3) pressure = Mathf.Clamp((cursor.x - left) / flow.width, 0.08f, 1f);
        // The colour square is rebuilt only when hue changes; lastHue starts at -1 so the first
        // open always builds it.
        if (lastHue != hue)
        {
            if (mix != null) UnityEngine.Object.Destroy(mix);
            mix = Texture(48, (s, value) => Color.HSVToRGB(hue, s, value));
            lastHue = hue;
        }
        Fill(color, Color.white, mix);
        Fill(hueBar, Color.white, spectrum);
        // The marker is black over bright colours and white over dark ones so it stays visible.
        Fill(new(left + saturation * 258f - 8f, color.y + (1f - value) * 198f - 8f, 16f, 16f),
            value > 0.65f ? Color.black : Color.white, ring);
        Fill(new(hueBar.x - 3f, hueBar.y + 198f * hue - 2f, 36f, 4f), Color.white);
        Fill(flow, new(0.18f, 0.19f, 0.22f));
        Fill(new(left, flow.y, 300f * pressure, flow.height), Ink);
        GUI.Box(flow, L10n.T("Flow   {0}%", Mathf.RoundToInt(pressure * 100f)));
        for (int i = 0; i < 3; i++)
        {
            Rect button = new(left + 102 * i, top + 287f, 96f, 29f);
            // A cap is chosen only by a press that began outside the square and the bars (drag 4).
            if (drag == 4 && button.Contains(cursor)) cap = i;
            GUI.Box(button, L10n.T(caps[i]));
            if (cap == i) Fill(new(button.x, button.yMax, button.width, 3f), Ink);
        }
    }

    private const float SprayPixel = 0.006666671f;
    private const float SprayScrubSeconds = 1f;
    private SpraySurface[] sprays;
    private SpraySurface scrubbed;
    private float scrubTime;

    /// <summary>
    /// A game spray is cleaned after one continuous second of scrubbing on it; moving to another
    /// surface restarts the timer.
    /// </summary>
    private void ScrubSpray(RaycastHit h, float dt)
    {
        // The sprays are searched again whenever none is being scrubbed, so new ones are found;
        // during a scrub the cached array is reused.
        if (sprays == null || scrubbed == null)
            sprays = UnityEngine.Object.FindObjectsOfType<SpraySurface>().ToArray();
        SpraySurface surface = SprayAt(h.point);
        if (surface != scrubbed)
        {
            scrubbed = surface;
            scrubTime = 0f;
        }
        if (surface == null) return;
        scrubTime += dt;
        if (scrubTime < SprayScrubSeconds) return;
        scrubTime = 0f;
        // The surface is skipped for three seconds after cleaning.
        cleaned[surface.GetInstanceID()] = Time.time + 3f;
        surface.CleanGraffiti();
        LoggerInstance.Msg("Scrubbed off a game spray");
    }

    private SpraySurface SprayAt(Vector3 point)
    {
        foreach (SpraySurface surface in sprays)
        {
            // Skips destroyed, unanchored, in-edit and empty surfaces.
            if (surface == null || surface.BottomLeftPoint == null || surface.CurrentEditor != null ||
                surface.DrawingPaintedPixelCount <= 0) continue;
            if (cleaned.TryGetValue(surface.GetInstanceID(), out float until) && Time.time < until) continue;
            Vector3 local = surface.BottomLeftPoint.InverseTransformPoint(point);
            // In the BottomLeftPoint frame a spray extends toward -x and +y by its pixel size
            // times SprayPixel, with 2 cm of margin and within 20 cm of the plane; a 300 px width
            // spans x from about -2.02 to 0.02.
            if (local.x <= 0.02f && local.x >= -surface.Width * SprayPixel - 0.02f &&
                local.y >= -0.02f && local.y <= surface.Height * SprayPixel + 0.02f &&
                Mathf.Abs(local.z) < 0.2f)
                return surface;
        }
        return null;
    }

    private void StopSprayScrub()
    {
        scrubbed = null;
        scrubTime = 0f;
    }

    private const string Panel = "drip.tools";
    private InputPromptsUI hints;
    private int hintMode;
    private bool hintFailed;

    private void Hints(int mode)
    {
        // Nothing changes if the mode is the same and either no panel is wanted or one already
        // exists; otherwise the whole panel is rebuilt.
        if (mode == hintMode && (mode == 0 || hints != null)) return;
        try
        {
            if (hints != null) hints.RemovePanel(Panel);
            hints = null;
            hintMode = 0;
            // After a failure, hintFailed keeps prompts off until Main unloads.
            if (mode == 0 || hintFailed || !InputPromptsManager.InstanceExists) return;
            InputPromptsManager manager = InputPromptsManager.Instance;
            List<InputPromptsBindingData> bindings = manager._bindingDataList;
            // Waits silently until the game's prompt UI and icon list exist; the next Tick tries
            // again because hintMode stays 0.
            if (bindings == null || bindings.Count == 0 || manager._inputPromptsUI == null) return;
            hints = manager._inputPromptsUI;
            if (!hints.AddPanel(Panel, default))
                throw new System.InvalidOperationException("Drip prompt panel already exists");

            string action = mode == 3 ? "Select" : mode == 2 ? "Wipe" : "Spray";
            Prompt(L10n.T(action), ("<Mouse>/leftButton", ""));
            if (mode == 1) Prompt(L10n.T("Color & cap"), ("<Mouse>/rightButton", ""));
            (string, string) undoKey = ("<Keyboard>/z", "Z");
            Prompt(L10n.T("Undo"), undoKey);
            // Redo shows the Shift icon followed by the Z icon.
            Prompt(L10n.T("Redo"), ("<Keyboard>/shift", "Shift"), undoKey);
            hintMode = mode;

            InputPromptsBindingData Binding(string path)
            {
                // Finds the game's icon for a control path, ignoring case.
                for (int i = 0; i < bindings.Count; i++)
                    if (bindings[i] != null &&
                        string.Equals(bindings[i].ControlPath, path, System.StringComparison.OrdinalIgnoreCase))
                        return bindings[i];
                return null;
            }

            void Prompt(string label, params (string Path, string Text)[] controls)
            {
                List<InputPromptsBindingData> icons = new();
                List<string> texts = new();
                foreach ((string path, string text) in controls)
                {
                    InputPromptsBindingData icon = Binding(path);
                    // A missing icon throws into the catch below, which turns hints off instead of
                    // showing a partial panel.
                    if (icon == null) throw new System.InvalidOperationException("Missing input icon " + path);
                    icons.Add(icon);
                    texts.Add(text);
                }
                hints.AddPrompt(Panel, label, Color.white, icons, false, texts);
            }
        }
        catch (System.Exception e)
        {
            hintFailed = true;
            LoggerInstance.Warning("Drip tool hints unavailable: " + e);
            if (hints != null) hints.RemovePanel(Panel);
            hints = null;
            hintMode = 0;
        }
    }

    // -- shared -----------------------------------------------------------

    private void RegisterItems()
    {
        // Cleared so a second registration does not list duplicates; registered is set only after
        // both tools succeed, and a throw ends in Tick's catch.
        goods.Clear();
        RegisterTool(CanId, "DripCan", L10n.T("Drip Spray Can"),
            L10n.T("Freehand spray paint. Hold right click for colors and caps."), CanPrice, "Icon.png");
        RegisterTool(SpongeId, "DripSponge", L10n.T("Drip Sponge"),
            L10n.T("Hold left click and wipe away Drip paint."), SpongePrice, "Sponge.png");
        registered = true;
    }

    private void RegisterTool(
        string id, string equippable, string name, string description, float price,
        string icon)
    {
        // Each tool gets its own viewmodel equippable, which is attached to the item definition
        // built below.
        Equippable build = ItemCreator.CreateEquippableBuilder()
            .CreateViewmodelEquippable(equippable)
            .WithViewmodelTransform(new(0.15f, -0.15f, 0.3f), Vector3.zero, Vector3.one)
            .WithInteraction(false, false)
            .Build();
        // One per stack; the built definitions are kept for listing in shops.
        goods.Add(ItemCreator.CreateBuilder()
            .WithBasicInfo(id, name, description, ItemCategory.Tools)
            .WithStackLimit(1).WithPricing(price, 0.4f).WithLegalStatus(LegalStatus.Legal)
            .WithIcon(Icon(icon))
            .WithEquippable(build)
            .Build());
        LoggerInstance.Msg("Registered " + id);
    }

    private void Give(PlayerInventory inv, string id = CanId)
    {
        // Adds one item only if none is held, reporting a full inventory, then equips the first
        // hotbar slot holding that ID unless it is already equipped.
        if (inv.GetAmountOfItem(id) == 0)
        {
            var instance = Registry.GetItem(id).GetDefaultInstance(1);
            if (!inv.CanItemFitInInventory(instance, 1))
            {
                Notice(L10n.T("Inventory full"));
                LoggerInstance.Msg("Inventory full, " + id + " not added");
                return;
            }
            inv.AddItemToInventory(instance);
        }
        for (int i = 0; i < inv.hotbarSlots.Count; i++)
        {
            var slot = inv.hotbarSlots[i];
            if (slot.ItemInstance?.Definition?.ID == id)
            {
                if (inv.EquippedItem?.Definition?.ID != id) inv.Equip(slot);
                return;
            }
        }
        LoggerInstance.Warning(id + " missing from hotbar after request");
    }

    // -- drag (hanger-aware aiming) -----------------------------------------

    private float lastHue = -1f;
    private void ReleaseDrag()
    {
        // Ending a drag also zeroes the paint contact.
        if (dragCamera != null) paint?.Contact(Vector3.zero, 0f);
        // Look and the crosshair are restored only if no game UI is open, matching ClosePicker.
        if (dragCamera != null && dragCamera.activeUIElements.Count == 0)
        {
            dragCamera.SetCanLook(true);
            dragCamera.LockMouse(true);
            if (HUD.InstanceExists) HUD.Instance.SetCrosshairVisible(true);
        }
        dragCamera = null;
        pointer = contact = Vector2.zero;
    }

    private bool DragAim(
        PlayerCamera pc, Camera cam, Ray ray, bool down, float dt, out RaycastHit h)
    {
        // Without a press the aim is the plain centre ray and any drag ends.
        if (!down) { ReleaseDrag(); return Targets.Aim(ray, out h); }
        if (dragCamera == null)
        {
            // A drag starts only on a hit; if the game keeps look enabled the frame counts as no
            // touch.
            if (!Targets.Aim(ray, out h)) return false;
            pc.SetCanLook(false);
            if (pc.CanLook) return false;
            if (HUD.InstanceExists) HUD.Instance.SetCrosshairVisible(false);
            dragCamera = pc;
            return true;
        }
        // Mouse motion in degrees, scaled by look sensitivity, is added as radians, which
        // approximates the tangent offset for small moves.
        Vector2 delta = GameInput.CameraAxis;
        if (Settings.InstanceExists) delta *= Settings.Instance.LookSensitivity;
        float half = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
        pointer += delta * Mathf.Deg2Rad;
        // The contact is held within 88% of the half-width and 84% of the half-height; at a 60°
        // field of view y stays within ±0.485.
        pointer.x = Mathf.Clamp(pointer.x, -half * cam.aspect * 0.88f, half * cam.aspect * 0.88f);
        pointer.y = Mathf.Clamp(pointer.y, -half * 0.84f, half * 0.84f);
        // Easing by 1 - exp(-38 dt) is frame-rate independent; at dt 0.016 the contact closes
        // about 46% of the gap.
        contact = Vector2.Lerp(contact, pointer, 1f - Mathf.Exp(-38f * dt));
        ray.direction = cam.transform.TransformDirection(
            new Vector3(contact.x, contact.y, 1f).normalized);
        return Targets.Aim(ray, out h);
    }

    // -- sponge -------------------------------------------------------------

    private void PlacePad(Transform cam, bool touching, RaycastHit hit, float dt)
    {
        // Rest pose in camera space with a small idle bob; the pad blends from it toward
        // lastPosition as reach rises.
        Transform pad = sponge.transform;
        Vector3 held = new(0.173f, -0.135f + 0.003f * Mathf.Sin(Time.time * 3f), 0.345f);
        Quaternion handAngle = Quaternion.Euler(-28f, 16f, -12f);
        float speedNow = 0f;
        if (touching)
        {
            Vector3 normal = hit.normal;
            Vector3 along = hit.point - lastContact;
            // Velocity is estimated only on the same collider and for moves under 0.6 m, projected
            // onto the surface; otherwise it resets so jumps between surfaces do not spin the pad.
            if (lastSurface == hit.collider && along.sqrMagnitude < 0.36f && dt > 0f)
                velocity = Vector3.Lerp(velocity, Vector3.ProjectOnPlane(along, normal) / dt,
                    1f - Mathf.Exp(-21f * dt));
            else velocity = Vector3.zero;
            lastContact = hit.point;
            lastSurface = hit.collider;

            // Example: 0.5 m/s gives a speed of 0.675.
            speedNow = Mathf.Clamp01(velocity.magnitude * 1.35f);
            Vector3 across = Vector3.ProjectOnPlane(cam.right, normal).normalized;
            // If camera right is nearly along the normal the projection collapses, so the camera's
            // up vector builds the surface axes instead.
            if (across.sqrMagnitude < 0.01f) across = Vector3.Cross(normal, cam.up).normalized;
            Vector3 upward = Vector3.Cross(across, normal);
            float right = Mathf.Clamp(Vector3.Dot(velocity, across), -1f, 1f);
            float up = Mathf.Clamp(Vector3.Dot(velocity, upward), -1f, 1f);
            turn = Mathf.Lerp(turn, right * 14f + up * 6f, 1f - Mathf.Exp(-14f * dt));
            // The pad lies flat with its up along the normal and tilts and turns with the stroke
            // direction.
            Quaternion orientation = Quaternion.LookRotation(upward, normal) *
                Quaternion.Euler(up * 3f, -turn, -right * 3f);
            lastRotation = Quaternion.Inverse(cam.rotation) * orientation;
            // Compression aims for 0.58 at rest up to 1 at speed; pressSpeed is SmoothDamp's
            // velocity state.
            compression = Mathf.SmoothDamp(compression, 0.58f + 0.42f * speedNow,
                ref pressSpeed, 0.065f, 100f, dt);
            // Higher compression flattens and widens the pad: at 1 the scale is 1.62, 0.98, 1.93.
            lastSize = new(
                1.48f + compression * 0.14f,
                1.52f - 0.54f * compression,
                1.73f + 0.2f * compression);
            // Lifts the pad by its squashed thickness so it rests on the surface; at compression
            // 0.58 and no speed the lift is about 3 cm.
            float lift = 0.024f * lastSize.y + 0.001f + 0.003f * speedNow;
            lastPosition = cam.InverseTransformPoint(hit.point + normal * lift);
        }
        else
        {
            lastSurface = null;
            velocity = Vector3.zero;
            turn = 0f;
            compression = pressSpeed = 0f;
        }

        // Reach extends in about 83 ms and retracts in 125 ms.
        reach = Mathf.MoveTowards(reach, touching ? 1f : 0f, dt * (touching ? 12f : 8f));
        paint.Contact(hit.point, touching ? reach : 0f);
        float extension = Mathf.SmoothStep(0f, 1f, reach);
        pad.localPosition = Vector3.Lerp(held, lastPosition, extension);
        pad.localRotation = reach == 0f ? handAngle :
            Quaternion.Slerp(handAngle, lastRotation, extension);
        pad.localScale = Vector3.Lerp(Vector3.one, lastSize, extension);

        glide = Mathf.Lerp(glide, speedNow, 1f - Mathf.Exp(-20f * dt));
        // Stays null when the sponge sound failed to load, leaving the wipe silent.
        if (scrub is not null)
        {
            scrub.Source.pitch = 0.82f + glide * 0.34f;
            float suds = Time.time < sudsUntil ? 0.135f : 0.08f;
            scrub.Update(touching, suds * (0.18f + 0.82f * glide), 1.6f, dt);
        }
    }

    // -- shops --------------------------------------------------------------

    private void ListInShops()
    {
        bool first = nextShop == 0f;
        // Another attempt is due 3 seconds later unless this one sets listed.
        nextShop = Time.unscaledTime + 3f;
        try
        {
            Shop[] shops = HardwareStores.Select(ShopManager.GetShopByName).Where(shop => shop is not null).ToArray();
            if (shops.Length == 0)
            {
                // The names of the shops that do exist are logged only on the first attempt.
                if (first) LoggerInstance.Warning("Waiting for the hardware stores. Found " +
                    string.Join(", ", ShopManager.GetAllShops().Select(shop => shop.Name)));
                return;
            }
            foreach (var it in goods) ShowUnderTools(it.ID);
            foreach (Shop shop in shops)
            {
                foreach (var it in goods)
                {
                    // HasItem prevents a second listing at a store that already sells the item.
                    if (!shop.HasItem(it.ID) && !shop.AddItem(it))
                        LoggerInstance.Error("Cannot list " + it.ID + " at " + shop.Name);
                }
                LoggerInstance.Msg("Drip listed at " + shop.Name);
            }
            // Set on failure too, so a listing error is logged once and not retried.
            listed = true;
        }
        catch (System.Exception e) { listed = true; LoggerInstance.Error("Cannot list Drip in the hardware stores: " + e); }
    }

    private static void ShowUnderTools(string id)
    {
        var item = Registry.GetItem(id).TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
        // Adds the Tools shop category to the item once, keeping any categories it already has.
        item.ShopCategories ??= new();
        foreach (var tag in item.ShopCategories) if (tag.Category == EShopCategory.Tools) return;
        item.ShopCategories.Add(new ShopListing.CategoryInstance { Category = EShopCategory.Tools });
    }

    // -- spraying -----------------------------------------------------------

    private float Radius(float distance) => widths[cap] * (0.36f + distance * 0.78f);

    private void Stop()
    {
        // Ends the stroke only once and resets previous so the next stroke does not bridge to this
        // one.
        if (!spraying && !wiping) return;
        wiping = false;
        spraying = false;
        previous = default;
        paint.End();
    }

    private void Spray(RaycastHit hit, float dt)
    {
        // Radius grows with distance as width × (0.36 + 0.78d); Classic at 1 m gives about 4.3 cm.
        float radius = Radius(hit.distance);
        float gap = spraying ? Vector3.Distance(previous.point, hit.point) : 0f;
        // Gaps are bridged only on the same collider, under 0.65 m and with normals within about
        // 41°, at one dab per 0.34 radius and at most 96; a 0.1 m gap at 4.3 cm radius gives 7
        // steps.
        int steps = spraying && previous.collider == hit.collider && gap < 0.65f &&
            Vector3.Dot(previous.normal, hit.normal) > 0.75f
            ? Mathf.Clamp(Mathf.CeilToInt(gap / (radius * 0.34f)), 1, 96)
            : 1;
        Color color = Ink;
        // Opacity is split across the steps so a frame lays about the same paint however many dabs
        // it takes; flow 0.8 at dt 0.016 with one step gives 0.30.
        color.a = 1f - Mathf.Exp(-pressure * dt * 28f / steps);
        for (int i = 1; i < steps; i++)
        {
            float t = (float)i / steps;
            Vector3 from = Vector3.Lerp(previous.point, hit.point, t);
            Vector3 normal = Vector3.Lerp(previous.normal, hit.normal, t);
            // Each bridging point is pushed back onto the collider by a short ray along the
            // normal; points that miss are skipped.
            if (hit.collider.Raycast(new(from + normal * 0.05f, -normal), out RaycastHit between, 0.1f))
                paint.Dab(between, radius, color, default);
        }
        // The Guid returned for the final dab marks any drip started here.
        System.Guid owner = paint.Dab(hit, radius, color, default);
        Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, hit.normal);
        // Near-flat surfaces (normal within about 14.5° of vertical) collect no wet paint and
        // never drip.
        Patch patch = downhill.sqrMagnitude > 0.0625f ? Deposit(hit, radius, dt * pressure) : null;
        // A drip starts when the patch holds more than 0.41 of paint, with at most 14 at once; the
        // patch drops to 0.16 so the next drip needs more spraying.
        if (patch != null && patch.Amount > 0.41f && runs.Count < 14)
        {
            patch.Amount = 0.16f;
            float offset = (float)random.NextDouble() - 0.5f;
            // The drip starts up to half a radius to either side of the hit, across the downhill
            // direction.
            Vector3 start = hit.point + Vector3.Cross(downhill.normalized, hit.normal) * radius * offset;
            if (hit.collider.Raycast(new(start + hit.normal * 0.035f, -hit.normal), out RaycastHit drop, 0.07f))
            {
                // Width is kept between 2.5 and 9 mm, and a drip runs 0.08 to 0.32 m.
                runs.Add(new Run
                {
                    Hit = drop,
                    Owner = owner,
                    Width = Mathf.Clamp(radius * 0.105f, 0.0025f, 0.009f),
                    Remaining = 0.08f + (float)random.NextDouble() * 0.24f,
                    Speed = 0.025f,
                    Color = Ink,
                });
            }
        }
        previous = hit;
        spraying = true;
    }

    private void Flow(float dt)
    {
        // Runs are walked backward so RemoveAt does not skip any.
        if (dt <= 0f || runs.Count == 0) return;
        for (int i = runs.Count - 1; i >= 0; i--)
        {
            Run run = runs[i];
            // A run accelerates by 0.11 m/s² up to 0.14 m/s, and slows once less than about 3.5 cm
            // remain.
            run.Speed = Mathf.Min(0.14f, run.Speed + dt * 0.11f);
            run.Travel += run.Speed * dt * Mathf.Clamp01(run.Remaining / 0.04f + 0.13f);
            // Travel accumulates until it covers half the width, then it is painted in steps of at
            // most 0.6 width; 1 cm at 4.5 mm width gives 4 steps.
            if (run.Travel < run.Width * 0.5f) continue;
            float travel = run.Travel;
            run.Travel = 0f;
            int steps = Mathf.CeilToInt(travel / (run.Width * 0.6f));
            for (int s = 0; s < steps; s++)
            {
                RaycastHit at = run.Hit;
                Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, at.normal);
                // Each step moves downhill and is re-projected 1.5 cm above the surface; the run
                // ends if its collider is gone, the surface flattens or the ray misses.
                if (at.collider == null || downhill.magnitude < 0.25f ||
                    !at.collider.Raycast(new(at.point + downhill.normalized * (travel / steps) + at.normal * 0.015f, -at.normal),
                        out run.Hit, 0.03f))
                {
                    run.Remaining = 0f;
                    break;
                }
                run.Remaining -= travel / steps;
                // The final 6 mm is painted 1.48 times wider, leaving a bead at the end of the
                // run.
                paint.Dab(run.Hit, run.Width * (run.Remaining < 0.006f ? 1.48f : 1f), run.Color, run.Owner);
            }
            if (run.Remaining <= 0f) runs.RemoveAt(i);
        }
        // The paint stroke is closed once nothing is spraying, wiping or flowing.
        if (!spraying && !wiping && runs.Count == 0) paint.End();
    }

    private Patch Deposit(RaycastHit hit, float radius, float dose)
    {
        Collider surface = hit.collider;
        Transform frame = surface.transform;
        // Patches are stored in the collider's local frame so they stay put if the object moves;
        // lossyScale turns local offsets back into world distances.
        Vector3 point = frame.InverseTransformPoint(hit.point);
        Vector3 normal = frame.InverseTransformDirection(hit.normal);
        Vector3 scale = frame.lossyScale;
        float now = Time.time;
        float best = float.MaxValue;
        Patch found = null;
        for (int i = wetPaint.Count - 1; i >= 0; i--)
        {
            Patch patch = wetPaint[i];
            if (now - patch.Last >= DryTime)
            {
                wetPaint.RemoveAt(i);
                continue;
            }
            // A match must be on the same collider, face within about 37° and lie within 0.4 × the
            // sum of both radii.
            if (patch.Surface != surface || Vector3.Dot(normal, patch.Normal) < 0.8f) continue;
            float near = (radius + patch.Radius) * 0.4f;
            float distance = Vector3.Scale(point - patch.Point, scale).sqrMagnitude;
            if (distance < best && distance <= near * near)
            {
                found = patch;
                best = distance;
            }
        }
        if (found == null)
        {
            // At most 1024 patches are kept; the oldest is dropped first.
            if (wetPaint.Count >= 1024) wetPaint.RemoveAt(0);
            found = new Patch { Surface = surface, Point = point, Normal = normal, Radius = radius };
            wetPaint.Add(found);
        }
        // Old paint fades linearly over DryTime before the new dose is added, up to 0.6; 0.3 after
        // 1.4 s plus 0.0128 gives 0.2528.
        found.Amount = Mathf.Min(0.6f, found.Amount * Mathf.Clamp01(1f - (now - found.Last) / DryTime) + dose);
        found.Last = now;
        return found;
    }

    private void Dry(RaycastHit hit)
    {
        Collider surface = hit.collider;
        Transform frame = surface.transform;
        Vector3 point = frame.InverseTransformPoint(hit.point);
        Vector3 scale = frame.lossyScale;
        Vector3 normal = frame.InverseTransformDirection(hit.normal);
        // Removes wet patches within 0.119 m, the sponge radius also used for the brush ring,
        // whose face is within about 52° of the hit.
        wetPaint.RemoveAll(patch => patch.Surface == surface && Vector3.Dot(patch.Normal, normal) > 0.62f &&
            Vector3.Scale(point - patch.Point, scale).sqrMagnitude <= Paint.WipeRadius * Paint.WipeRadius);
    }

    // -- wiping -------------------------------------------------------------

    /// Cleans exactly along the drag; between reports it bridges the gap against
    /// the plane the same way Spray does, so no stroke leaves a blank.
    private void Wipe(RaycastHit h)
    {
        // Bridging uses the same limits as Spray.
        float gap = wiping ? Vector3.Distance(previous.point, h.point) : 0f;
        bool past = wiping && previous.collider == h.collider && gap < 0.65f &&
            Vector3.Dot(previous.normal, h.normal) > 0.75f;

        // Cleared per wipe; paint.Scrub receives it, and Foam tints bubbles from the colours it
        // holds.
        picked.Clear();
        // When the sponge hardly moves and nothing is dripping, it only dampens and foams at the
        // foam rate without scrubbing.
        if (past && gap < 0.006f && runs.Count == 0)
        {
            if (Time.time >= nextFoam)
            {
                paint.Dampen(h);
                Foam(h, 1);
            }
            return;
        }
        // Moves are filled in every 4 cm, each point re-projected onto the collider.
        int seams = past ? Mathf.CeilToInt(gap / 0.04f) : 1;
        for (int i = 1; i < seams; i++)
        {
            float t = (float)i / seams;
            Vector3 from = Vector3.Lerp(previous.point, h.point, t);
            if (h.collider.Raycast(new(from + h.normal * 0.04f, -h.normal), out RaycastHit hit, 0.08f))
                WipeAt(hit);
        }
        WipeAt(h);
        previous = h;
        wiping = true;
        // Picking up colour makes the scrub sound louder for 0.14 s.
        if (picked.Count > 0) sudsUntil = Time.time + 0.14f;
        // Foam comes at the start of a stroke, when the foam timer is due, or after a long jump.
        if (!past || Time.time >= nextFoam || seams > 2) Foam(h, seams);
    }

    private void WipeAt(RaycastHit h)
    {
        paint.Dampen(h);
        Dry(h);
        // Drips within 0.119 m of a spot that actually lost paint are removed with it.
        if (paint.Scrub(h, picked))
            runs.RemoveAll(run => run.Hit.collider == h.collider &&
                (run.Hit.point - h.point).sqrMagnitude < Paint.WipeRadius * Paint.WipeRadius);
    }

    // -- sudsy bubbles ------------------------------------------------------

    private readonly System.Collections.Generic.List<Color32> picked = new();
    /// <summary>
    /// Live suds; bubbles are capped at 210 by Foam.
    /// </summary>
    private readonly System.Collections.Generic.List<Bubble> bubbles = new();
    /// <summary>
    /// Mesh buffers kept as fields and cleared each frame by UpdateFoam.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector3> corners = new();
    private readonly System.Collections.Generic.List<Vector2> coords = new();
    private readonly System.Collections.Generic.List<Color32> shades = new();
    private readonly System.Collections.Generic.List<int> faces = new();

    private void Foam(RaycastHit h, int steps)
    {
        float Range(float extent) => ((float)random.NextDouble() * 2f - 1f) * extent;

        // Without picked-up colour the suds are pale blue instead of paint-coloured.
        bool poof = picked.Count == 0;
        // The foam interval shrinks from 0.145 s when still to 0.032 s at full glide.
        nextFoam = Time.time + Mathf.Lerp(0.145f, 0.032f, glide);
        // Builds two axes in the surface plane, using forward when the normal is nearly vertical
        // so the cross product stays valid.
        Vector3 lateral = Vector3.Cross(h.normal, Mathf.Abs(h.normal.y) < 0.95f ? Vector3.up : Vector3.forward).normalized;
        Vector3 cross = Vector3.Cross(lateral, h.normal);
        // Two spots per burst without colour, otherwise up to five.
        int count = poof ? 2 : Mathf.Min(5, 2 + steps + picked.Count);
        for (int i = 0; i < count && bubbles.Count < 210; i++)
        {
            float a = Range(Mathf.PI);
            Vector3 radial = lateral * Mathf.Cos(a) + cross * Mathf.Sin(a);
            // Spots sit on a ring about 10.6 cm out and are re-projected onto the collider; spots
            // off the edge or on a face turned more than about 49° are skipped.
            Vector3 origin = h.point + radial * (0.106f + Range(0.012f));
            if (!h.collider.Raycast(new(origin + h.normal * 0.05f, -h.normal), out RaycastHit sit, 0.1f) ||
                Vector3.Dot(h.normal, sit.normal) < 0.65f) continue;

            Color ink = poof ? new Color(0.77f, 0.94f, 1f) : picked[i % picked.Count];
            ink.a = 1f;
            // Each spot gets one large bubble and three small ones; the large one flies off under
            // gravity when the pad is moving or picked up colour, and the rest creep downhill.
            for (int layer = 0; layer < 4; layer++)
            {
                bool starter = layer == 0 && (glide > 0.25f || !poof);
                float size = layer == 0 ? 0.015f + Range(0.005f) : 0.006f + Range(0.0038f);
                bubbles.Add(new()
                {
                    Position = sit.point + sit.normal * (size + 0.001f) +
                        lateral * Range(0.012f) + cross * Range(0.012f),
                    Velocity = starter
                        ? radial * Range(0.12f) + sit.normal * 0.16f + Vector3.up * 0.12f
                        : Vector3.ProjectOnPlane(Vector3.down, sit.normal) * 0.018f,
                    Life = starter ? 0.42f + Range(0.09f) : 0.86f + Range(0.26f),
                    Size = size,
                    Ink = Color.Lerp(ink, Color.white, layer == 1 ? 0.34f :
                                       layer == 0 ? 0.08f : 0.8f) with { a = poof ? 0.8f : 1f },
                    Flying = starter,
                });
            }
        }
    }

    private GameObject foam;
    private Mesh foamMesh;

    private void UpdateFoam(Transform camera, float dt)
    {
        if (bubbles.Count == 0)
        {
            if (foam != null && foam.activeSelf) foam.SetActive(false);
            return;
        }
        // The suds object and mesh are built on first use; the object has no parent, so its
        // vertices are world positions.
        if (foam == null)
        {
            foam = new("Drip suds");
            foamMesh = new Mesh { name = "Drip suds" };
            foamMesh.MarkDynamic();
            foam.AddComponent<MeshFilter>().sharedMesh = foamMesh;
            Material material = new(Shader.Find("Sprites/Default"));
            // The bubble texture is a soft disc with a brighter rim and a highlight toward the
            // upper left.
            Texture2D circle = Texture(64, (x, y) =>
            {
                float slope = new Vector2(x - 0.5f, y - 0.5f).magnitude * 2f;
                float hollow = new Vector2(x - 0.34f, y - 0.69f).magnitude;
                float disk = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 0.92f, slope));
                float catchlight = Mathf.Clamp01(1f - hollow * 6f);
                return new Color(1f, 1f, 1f,
                    Mathf.Clamp01((1f - slope) * 14f) *
                    Mathf.Clamp01(0.29f + disk * 0.65f + catchlight * 1.6f));
            });
            material.mainTexture = circle;
            modelAssets.Add(circle);
            modelAssets.Add(material);
            modelAssets.Add(foamMesh);
            MeshRenderer renderer = foam.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // A very high sorting order draws suds after other sprites.
            renderer.sortingOrder = 32766;
        }
        foam.SetActive(true);
        corners.Clear();
        coords.Clear();
        shades.Clear();
        faces.Clear();
        Vector3 across = camera.right, upward = camera.up;
        // Walked backward so expired bubbles can be removed in place; Bubble is a struct, so the
        // changed copy is written back.
        for (int i = bubbles.Count - 1; i >= 0; i--)
        {
            Bubble b = bubbles[i];
            b.Life -= dt;
            if (b.Life <= 0f) { bubbles.RemoveAt(i); continue; }
            if (b.Flying) b.Velocity += Vector3.down * dt * 1.14f;
            b.Position += b.Velocity * dt;
            bubbles[i] = b;
            // Bubbles shrink and fade over their last sixth of a second; 0.1 s left gives 0.6.
            float swell = Mathf.Clamp01(b.Life * 6f);
            // Quads are built along camera right and up so every bubble faces the camera.
            Vector3 width = across * (b.Size * swell),
                    height = upward * (b.Size * swell);
            int o = corners.Count;
            corners.Add(b.Position - width - height);
            corners.Add(b.Position - width + height);
            corners.Add(b.Position + width + height);
            corners.Add(b.Position + width - height);
            coords.Add(new(0, 0));
            coords.Add(new(0, 1));
            coords.Add(new(1, 1));
            coords.Add(new(1, 0));
            Color tint = b.Ink;
            tint.a *= swell;
            for (int k = 0; k < 4; k++) shades.Add(tint);
            faces.Add(o); faces.Add(o + 1); faces.Add(o + 2);
            faces.Add(o); faces.Add(o + 2); faces.Add(o + 3);
        }
        foamMesh.Clear();
        // With no bubbles left the mesh stays empty until the next frame hides the object.
        if (corners.Count == 0) return;
        foamMesh.vertices = corners.ToArray();
        foamMesh.uv = coords.ToArray();
        foamMesh.colors32 = shades.ToArray();
        foamMesh.triangles = faces.ToArray();
        foamMesh.RecalculateBounds();
    }

    // -- scrubbing -----------------------------------------------------------

    private void CreateScrub()
    {
        using System.IO.BinaryReader r = new(Asset("Scrub.wav"));
        // Reads the data size at byte 40 of a standard 44-byte WAV header, then treats the data as
        // 16-bit samples and plays them as mono at 22050 Hz.
        r.BaseStream.Position = 40;
        int samples = r.ReadInt32() / 2;
        float[] wave = new float[samples];
        for (int i = 0; i < samples; i++)
            wave[i] = r.ReadInt16() / 32768f;
        AudioClip clip = AudioClip.Create("Drip wet sponge", samples, 1, 22050, false);
        modelAssets.Add(clip);
        // If Unity rejects the data, scrub stays null and PlacePad plays nothing.
        if (!clip.SetData(wave, 0))
        {
            LoggerInstance.Warning("Sponge sound data rejected, wiping silently");
            return;
        }
        scrub = new(sponge, clip);
    }

    private void UpdateSponge(Transform camera, bool pressed, RaycastHit hit, float dt)
    {
        // Built lazily and parented to the camera; the four materials must follow the indices in
        // Sponge.mesh.
        if (sponge == null)
        {
            sponge = new("Drip Sponge");
            sponge.transform.SetParent(camera, false);
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material Pad(Color color)
            {
                Material material = new(shader) { color = color };
                material.SetFloat("_Smoothness", 0.09f);
                modelAssets.Add(material);
                return material;
            }
            Material pad = Pad(Color.white);
            Texture2D fabric = LoadImage("Foam.png");
            pad.mainTexture = fabric;
            if (pad.HasProperty("_BaseMap")) pad.SetTexture("_BaseMap", fabric);
            // No moving transform is passed, since the sponge has no separately moving part.
            LoadTool("Sponge.mesh", sponge.transform, null,
                [pad, Pad(new(0.03f, 0.36f, 0.42f)), Pad(Mint), Pad(new(0.17f, 0.05f, 0.24f))]);
            CreateScrub();
        }
        sponge.SetActive(true);
        // Called every frame while the sponge is held, pressed or not, so the pad extends and
        // retracts smoothly.
        PlacePad(camera, pressed, hit, dt);
    }

    private void ReleaseSponge()
    {
        ReleaseDrag();
        // Resets the pad and drag state so the next sponge starts in the hand.
        reach = glide = compression = pressSpeed = 0f;
        lastSurface = null;
        bubbles.Clear();
        scrub = null;
        sudsUntil = 0f;
        if (foam != null) UnityEngine.Object.Destroy(foam);
        if (sponge != null) UnityEngine.Object.Destroy(sponge);
        foam = sponge = null;
    }

    /// <summary>
    /// Active drips, advanced by Flow; wet paint patches, built up by Deposit and removed by Dry,
    /// undo and scene unload.
    /// </summary>
    private readonly System.Collections.Generic.List<Run> runs = new();
    private readonly System.Collections.Generic.List<Patch> wetPaint = new();

    /// <summary>
    /// One drip trail: Hit is its current spot, Travel the distance not yet painted, Remaining the
    /// metres left, and Owner the Guid of the dab that started it.
    /// </summary>
    private sealed class Run
    {
        public System.Guid Owner;
        public float Travel;
        public RaycastHit Hit;
        public float Width, Remaining, Speed;
        public Color Color;
    }

    /// <summary>
    /// Wet paint at one spot: Point and Normal are in the collider's local frame, Last is when it
    /// was last dosed, and Amount ranges from 0 to 0.6.
    /// </summary>
    private sealed class Patch
    {
        public Collider Surface;
        public Vector3 Point, Normal;
        public float Last, Amount, Radius;
    }

    /// <summary>
    /// One suds bubble; Life counts down in seconds, Size is its half-width in metres, and Flying
    /// turns gravity on.
    /// </summary>
    private struct Bubble
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Life;
        public float Size;
        public Color Ink;
        public bool Flying;
    }
}
