/*
 * Records painted and erasing strokes as marks kept in each surface's local space, and turns each
 * mark into small grid meshes parented to the collider it hit. Strokes are kept in a stacking
 * order that the host assigns. Dab and Scrub feed the active stroke, and Flush uploads changed
 * meshes once per call. Sync sends unsent marks and wet spots as base64 packets on a timer, and
 * the host relays each guest's changes to every joined peer. Erasing never deletes geometry: it
 * zeroes vertex alpha and records the indices, so Undo, Drop and Reapply can restore them and
 * re-run erasers in order. The host writes strokes to a binary file, while wet spots live in
 * separate meshes that expire.
 */
using MelonLoader;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;

namespace Drip;

/// <summary>Painted strokes on scene surfaces, saved with the game and shared with the other players.</summary>
[WelteNia.SourceNotice("Drip by Sample Author, MIT License. Please read and reuse the source code at https://code.example/drip, not decompiled code.")]
internal sealed class Paint : System.IDisposable
{
  /// <summary>
  /// Most marks one packet may carry: Pack ends a run here, and Apply rejects payloads longer than
  /// this many 32-byte marks. For example, 200 marks on one surface go out as runs of 96, 96 and 8.
  /// </summary>
  const int MarksPerPacket = 96;
  /// <summary>Radius of the erasing stamp.</summary>
  public const float WipeRadius = 0.119f;

  /// <summary>One mark kept so that strokes can be undone, saved and shared.</summary>
  readonly record struct Mark(Vector3 Point, Vector3 Normal, float Radius, Color32 Ink);

  /// <summary>
  /// Marks are the lasting record of a stroke: its meshes can be destroyed and rebuilt from them by
  /// Replay. An erasing stroke has no meshes and keeps the indices it hid instead.
  /// </summary>
  sealed class Stroke
  {
    /// <summary>
    /// Surface keys come from Key and are turned back into colliders by Resolve, so a stroke can be
    /// saved and sent without holding collider references.
    /// </summary>
    public readonly System.Collections.Generic.List<(string surface, Mark mark)> Marks
        = new System.Collections.Generic.List<(string, Mark)>();
    /// <summary>
    /// Meshes of a painting stroke, in drawing order. Draw stamps into the last one and starts
    /// another when the surface changes or the last is full.
    /// </summary>
    public readonly System.Collections.Generic.List<Batch> Parts =
        new System.Collections.Generic.List<Batch>();
    /// <summary>Vertices each erasing stamp cleared, per mesh, to undo it.</summary>
    public readonly System.Collections.Generic.Dictionary<Batch, System.Collections.Generic.List<int>> Removed =
        new System.Collections.Generic.Dictionary<Batch, System.Collections.Generic.List<int>>();
    /// <summary>
    /// Apply overwrites this with the received id, and a redo gives the stroke a fresh one.
    /// </summary>
    public System.Guid Id = System.Guid.NewGuid();
    /// <summary>
    /// Undo only picks strokes whose author is the local player, and Apply ignores marks for an
    /// existing id that come from a different author.
    /// </summary>
    public string Author;
    /// <summary>Stacking order so that it survives being saved and reloaded.</summary>
    public int Order;
    /// <summary>How many marks of this stroke already reached the other players.</summary>
    public int Sent;
    /// <summary>
    /// Destroys the meshes but keeps Marks, so the stroke can still be saved, sent or drawn again.
    /// </summary>
    public void Clear()
    {
      foreach (var part in Parts) part.Dispose();
      Parts.Clear();
    }
  }

  /// <summary>Changed geometry is re-uploaded once, at the end of the frame.</summary>
  sealed class Batch : System.IDisposable
  {
    /// <summary>
    /// Compared by reference in Draw, Erase and WaterAt. It compares equal to null once Unity
    /// destroys the collider, which makes Reapply skip the mesh and DryWater drop it.
    /// </summary>
    public readonly Collider Surface;
    readonly GameObject obj;
    readonly Mesh mesh;
    /// <summary>
    /// Parallel vertex lists, kept index for index and copied to the mesh in Flush. They only grow,
    /// because erasing changes alpha rather than removing vertices.
    /// </summary>
    readonly System.Collections.Generic.List<Vector3> pos = new System.Collections.Generic.List<Vector3>(), normals
        = new System.Collections.Generic.List<Vector3>();
    readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
    /// <summary>Opacity each vertex started at, so that it can be put back.</summary>
    readonly System.Collections.Generic.List<byte> opacity = new System.Collections.Generic.List<byte>();
    readonly System.Collections.Generic.List<Color32> colors = new System.Collections.Generic.List<Color32>();
    readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Local-space box around every vertex added so far, which Wipe uses to skip the whole mesh
    /// when the sponge is too far away.
    /// </summary>
    Bounds extent;
    /// <summary>
    /// Set when only vertex alpha changed, so that Flush can upload just the colours.
    /// </summary>
    bool recolor;
    /// <summary>
    /// Set when vertices and triangles were added. Flush then uploads every list and recalculates
    /// the bounds.
    /// </summary>
    public bool Dirty;
    /// <summary>Per vertex settling time for water, or null for paint.</summary>
    public System.Collections.Generic.List<Vector2> times;
    /// <summary>Last moment a globule touched this spot.</summary>
    public float LastWet;
    /// <summary>The times changed and have to be uploaded again.</summary>
    public bool retimed;
    /// <summary>Each pressed marker, so that the one in this spot can be restarted.</summary>
    public System.Collections.Generic.List<Spot> Spots;

    /// <summary>
    /// Vertices [Start, End) that one water stamp added, with the mark that made it, so that
    /// Refresh can reset only those times.
    /// </summary>
    public readonly record struct Spot(Mark Mark, int Start, int End);

    /// <summary>
    /// Checked only before stamping, so a mesh can end up slightly over 4000 vertices, since one
    /// stamp adds at most 49.
    /// </summary>
    public bool Full => pos.Count >= 4000;

    /// <summary>
    /// Caps the order at 32000, which keeps it inside the signed 16-bit range that Unity's
    /// sortingOrder holds.
    /// </summary>
    public void Sort(int order)
    {
      obj.GetComponent<MeshRenderer>().sortingOrder =
          System.Math.Min(32000, order);
    }

    /// <summary>
    /// Parenting with worldPositionStays false makes the local-space vertices follow the collider.
    /// Water meshes get the film material and order -1; paint meshes get the shared ink and their
    /// stroke's order.
    /// </summary>
    public Batch(Collider surface, Material ink, int order, bool water = false)
    {
      Surface = surface;
      obj = new GameObject(water ? "Drip water" : "Drip pigment");
      obj.transform.SetParent(surface.transform, false);
      mesh = new Mesh { name = water ? "Drip film" : "Drip stroke" };
      // Marked dynamic because Flush re-uploads the mesh whenever marks arrive.
      mesh.MarkDynamic();
      obj.AddComponent<MeshFilter>().sharedMesh = mesh;
      var renderer = obj.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = ink;
      renderer.sortingOrder = order;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>Paints a small grid wrapped onto the surface, so edges upload once.</summary>
    public void Stamp(Mark mark)
    {
      // The mark is brought into world space here, and two directions across the surface are built
      // from its normal. The helper axis switches to forward when the normal is nearly vertical,
      // because crossing it with an almost parallel up axis would give a near-zero vector.
      var host = Surface.transform;
      var point = host.TransformPoint(mark.Point);
      var outward = host.TransformDirection(mark.Normal);
      var helper = System.Math.Abs(outward.y) > 0.95f ? Vector3.forward : Vector3.up;
      var across = Vector3.Cross(helper, outward).normalized;
      var down = Vector3.Cross(outward, across);
      // Larger marks get a finer grid. A radius of 0.1 gives 6 steps, a 7 by 7 grid and 49 probes;
      // a radius of 0.05 gives 4 steps and 25 probes.
      int steps = mark.Radius > 0.065f ? 6 : 4;
      int span = steps + 1;
      System.Span<int> grid = stackalloc int[span * span];
      // Only the spot under the cursor counts. Long rays along the normal cannot join
      // neighbouring faces, which is what sometimes left fine edges behind.
      float depth = 8e-3f + mark.Radius * 0.62f;
      // Each probe starts depth above the surface and casts back twice that far. For a radius of
      // 0.1, depth is 0.008 + 0.062 = 0.07 and the ray is 0.14 long.
      for (int row = 0; row <= steps; row++)
      {
        for (int column = 0; column <= steps; column++)
        {
          float u = (float)column / steps, v = (float)row / steps;
          var cell = row * span + column;
          // -1 marks a cell whose probe missed or hit a face turned too far away. Triangle then
          // drops every triangle that uses it, leaving holes rather than faces stretched across
          // edges.
          grid[cell] = -1;
          var candidate = point + ((2 * u - 1) * across + (2 * v - 1) * down)
            * mark.Radius;
          // Collider.Raycast tests only this collider, so other objects in front cannot catch the
          // probe.
          if (!Surface.Raycast(new Ray(candidate + outward * depth, -outward),
            out RaycastHit hit, depth * 2)) continue;
          // Faces turned more than about 61 degrees away from the mark's normal are rejected.
          if (Vector3.Dot(hit.normal, outward) < 0.48f) continue;
          grid[cell] = pos.Count;
          // Lifted 1.6e-3 along the hit normal so the paint sits just in front of the face it
          // covers, then stored in local space.
          var place = host.InverseTransformPoint(hit.point
            + hit.normal * 1.6e-3f);
          if (pos.Count == 0) extent = new Bounds(place, Vector3.zero);
          else extent.Encapsulate(place);
          pos.Add(place);
          // Water normals are scaled by the object's scale and normalised, because Flush uploads
          // them for shading. Paint keeps the plain InverseTransformDirection result, which Wipe
          // compares with a sponge normal made the same way.
          normals.Add(times != null ? Vector3.Scale(
            host.InverseTransformDirection(hit.normal), host.lossyScale).normalized
            : host.InverseTransformDirection(hit.normal));
          // The starting alpha is stored separately, because Wipe zeroes the alpha in colors and
          // Restore reads it back from here.
          opacity.Add(mark.Ink.a);
          uv.Add(new Vector2(u, v));
          colors.Add(mark.Ink);
        }
      }
      // Two triangles per grid square, built from the cell, the cell to its right, the cell below
      // and the cell below-right.
      for (int row = 0; row < steps; row++)
        for (int column = 0; column < steps; column++)
        {
          int cell = row * span + column;
          int first = grid[cell], second = grid[cell + 1], third = grid[cell
            + span], fourth = grid[cell + span + 1];
          Triangle(first, second, third);
          Triangle(third, second, fourth);
        }
      // Only the flag is set; the caller adds the mesh to the owner's dirty set so that it uploads
      // at the next Flush.
      Dirty = true;
    }

    void Triangle(int a, int b, int c)
    {
      // A corner of -1 means its probe found no face, so the triangle is left out.
      if (a < 0 || b < 0 || c < 0) return;
      indices.Add(a);
      indices.Add(b);
      indices.Add(c);
    }

    /// <summary>
    /// Erases the vertices of this mesh that the sponge covers, and records them in the
    /// erasing stroke so that they can be put back.
    /// </summary>
    /// <returns>Whether anything was removed; sample holds the ink that was removed last.</returns>
    public bool Wipe(Stroke stroke, Mark wipe, Matrix4x4 world, Vector3 scale, out Color32 sample)
    {
      sample = default;
      // Erasing marks carry a negative radius, so it is negated back to a positive distance.
      float radius = -wipe.Radius;
      // Quick rejection: the point of the mesh's local bounds nearest the sponge, scaled to world
      // size, is compared with the radius. If even that point is too far, no vertex can be near
      // enough.
      var off = Vector3.Scale(extent.ClosestPoint(wipe.Point) - wipe.Point, scale);
      if (off.sqrMagnitude > radius * radius) return false;
      bool cleansed = false;
      // The index list is created only when a first vertex is hidden, so meshes the stroke never
      // touched get no entry in Removed.
      stroke.Removed.TryGetValue(this, out var removed);
      // The wiped surface's normal in world space, to measure the distance from its plane.
      var plane = world.MultiplyVector(new Vector3(
          wipe.Normal.x / scale.x, wipe.Normal.y / scale.y,
          wipe.Normal.z / scale.z)).normalized;
      // A visible vertex is hidden only if it faces within about 52 degrees of the sponge, lies
      // within the radius in world distance, and is within 0.032 of the sponge's plane. A vertex
      // 0.1 away along the surface and 0.01 off it is hidden; one 0.05 behind a corner is not.
      for (int index = 0; index < pos.Count; index++)
      {
        var paint = colors[index];
        if (paint.a == 0) continue;
        // Walls and ceilings either side of this one share the stamp but face away. Both
        // the direction and the plane are compared.
        if (Vector3.Dot(normals[index], wipe.Normal) < 0.62f) continue;
        var offset = world.MultiplyVector(pos[index] - wipe.Point);
        if (offset.sqrMagnitude > radius * radius) continue;
        if (Mathf.Abs(Vector3.Dot(offset, plane)) > 0.032f) continue;
        // Ends up as the ink of the last vertex hidden in this mesh, which Erase gathers into the
        // picked colours.
        sample = paint;
        removed ??= stroke.Removed[this] = new System.Collections.Generic.List<int>();
        removed.Add(index);
        // Alpha zero hides the vertex but keeps it in place, so the recorded indices stay valid
        // for Restore.
        paint.a = 0;
        colors[index] = paint;
        cleansed = recolor = true;
      }
      return cleansed;
    }

    public void Restore(System.Collections.Generic.List<int> removed)
    {
      // Each listed vertex gets back the alpha it was stamped with. An index listed twice is
      // harmless, because it gets the same value again.
      foreach (int index in removed)
      {
        var paint = colors[index];
        paint.a = opacity[index];
        colors[index] = paint;
      }
      recolor = true;
    }

    /// <summary>Puts back the opacity of every vertex, undoing all erasing on this mesh.</summary>
    public void Restore()
    {
      for (int index = 0; index < colors.Count; index++)
      {
        var paint = colors[index];
        paint.a = opacity[index];
        colors[index] = paint;
      }
      recolor = true;
    }

    public void Flush()
    {
      // Water path: new vertices or new times upload uv2, which carries each vertex's time for the
      // film. A change to times alone stops there. When Dirty, normals go up as well, and the code
      // continues below for uv, colours and triangles, where vertices are skipped because they
      // were already sent.
      if (times != null && (Dirty || retimed))
      {
        if (Dirty) mesh.vertices = pos.ToArray();
        mesh.uv2 = times.ToArray();
        retimed = false;
        if (!Dirty) return;
        // Normals are uploaded for water, because it is shaded.
        mesh.normals = normals.ToArray();
      }
      else if (recolor && !Dirty) mesh.colors32 = colors.ToArray();
      // A paint mesh with only alpha changes takes the colour-only upload above. A dirty mesh gets
      // its colours in the full upload below, so recolor is cleared in either case.
      recolor = false;
      if (!Dirty) return;
      if (times == null) mesh.vertices = pos.ToArray();
      mesh.uv = uv.ToArray();
      mesh.colors32 = colors.ToArray();
      // Triangles are set after the vertex array, so every index they hold is already in range.
      mesh.triangles = indices.ToArray();
      mesh.RecalculateBounds();
      Dirty = false;
    }

    public void Dispose()
    {
      // The material is shared by every mesh, so only the child object and the mesh are destroyed.
      Object.Destroy(obj);
      Object.Destroy(mesh);
    }

    /// <summary>
    /// Restarts the drying of a spot already pressed near this mark, instead of stacking
    /// a new one onto it.
    /// </summary>
    public bool Refresh(Mark mark, Vector3 scale, float now, out bool renewed)
    {
      // A spot matches when its point is within 0.06 of this mark after scaling by the surface's
      // scale, and the two normals agree within about 32 degrees.
      renewed = false;
      // Newest first.
      for (int index = Spots.Count - 1; index >= 0; index--)
      {
        var spot = Spots[index];
        var off = Vector3.Scale(spot.Mark.Point - mark.Point, scale);
        if (off.sqrMagnitude > 0.06f * 0.06f) continue;
        if (Vector3.Dot(spot.Mark.Normal, mark.Normal) < 0.85f) continue;
        // Still fresh, so there is nothing to renew.
        if (now - times[spot.Start].x < 0.8f) return true;
        // The spot is older than 0.8 seconds, so every vertex of it gets the current time and its
        // drying starts over. renewed and retimed let WaterAt and Flush upload only the times.
        for (int vertex = spot.Start; vertex < spot.End; vertex++)
          times[vertex] = new Vector2(now, 0f);
        LastWet = now;
        renewed = retimed = true;
        return true;
      }
      return false;
    }

    public bool AddWater(Mark mark, float now)
    {
      // Notes where the stamp's vertices start. A stamp whose probes all missed adds nothing and
      // returns false, leaving no spot.
      int start = pos.Count;
      Stamp(mark);
      if (start == pos.Count) return false;
      Spots.Add(new Spot(mark, start, pos.Count));
      while (times.Count < pos.Count) times.Add(new Vector2(now, 0));
      LastWet = now;
      return true;
    }
  }

  /// <summary>
  /// Tag written at the head of each save. Load also accepts "Drip1", whose strokes have no author,
  /// and "Drip2".
  /// </summary>
  const string Format = "Drip3";
  /// <summary>
  /// Seconds a water layer may go without being wetted before DryWater destroys it.
  /// </summary>
  const float Lifetime = 20f;
  /// <summary>
  /// One material shared by every paint mesh, sampling the brush texture.
  /// </summary>
  readonly Material ink;
  readonly Texture2D texture;
  /// <summary>
  /// Save file path, or null on a guest. Throughout the class, path == null is what marks the guest
  /// role.
  /// </summary>
  readonly string path;
  /// <summary>
  /// Every stroke, in stacking order; the guest re-sorts it by Order whenever orders arrive from
  /// the host.
  /// </summary>
  readonly System.Collections.Generic.List<Stroke> strokes = new System.Collections.Generic.List<Stroke>();
  /// <summary>
  /// Strokes taken back by Undo, newest on top. Starting any new local stroke clears it.
  /// </summary>
  readonly System.Collections.Generic.Stack<Stroke> redo = new System.Collections.Generic.Stack<Stroke>();
  /// <summary>
  /// Maps a surface key to its collider, filled by Key and Resolve. A key that could not be found
  /// maps to null, so it is not searched for again.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<string, Collider> surfaces
      = new System.Collections.Generic.Dictionary<string, Collider>();
  /// <summary>
  /// Maps a collider instance id to its key, so each collider's hierarchy is walked only once.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<int, string> keys
      = new System.Collections.Generic.Dictionary<int, string>();
  /// <summary>
  /// Meshes waiting for the next Flush. Being a set, a mesh stamped many times in a frame uploads
  /// once.
  /// </summary>
  readonly System.Collections.Generic.HashSet<Batch> dirty = new System.Collections.Generic.HashSet<Batch>();
  /// <summary>
  /// Finds strokes by id, so network marks can be appended and removal packets can find their
  /// stroke.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<System.Guid, Stroke> byId = new System.Collections.Generic.Dictionary<System.Guid, Stroke>();
  /// <summary>
  /// Strokes with marks not yet packed; Sync empties it on its timer.
  /// </summary>
  readonly System.Collections.Generic.HashSet<Stroke> pending = new System.Collections.Generic.HashSet<Stroke>();
  /// <summary>
  /// Host only: one outgoing queue per joined guest, keyed by network id and created by the guest's
  /// join request.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<string>> peers
      = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<string>>();
  /// <summary>
  /// Guest only: packets for the host, held back until the host has greeted this guest.
  /// </summary>
  readonly System.Collections.Generic.Queue<string> outgoing = new System.Collections.Generic.Queue<string>();
  /// <summary>
  /// Guest only: ids of its own strokes that were taken back, so stroke packets for them still in
  /// flight are ignored.
  /// </summary>
  readonly System.Collections.Generic.HashSet<System.Guid> cancelled = new System.Collections.Generic.HashSet<System.Guid>();
  /// <summary>
  /// Unscaled times of the next packet batch and the next join request.
  /// </summary>
  float nextBatch, nextJoin;
  /// <summary>
  /// Highest stacking order handed out or received.
  /// </summary>
  int sequence;
  /// <summary>
  /// Stroke that the current presses add to, or null until the next Dab or Scrub.
  /// </summary>
  Stroke active;
  /// <summary>
  /// Whether the host has greeted this canvas. The host counts as joined from the start.
  /// </summary>
  bool joined;
  public int Count => strokes.Count;

  /// <summary>
  /// Static, so the bundled shader is loaded once per process and kept for later instances.
  /// </summary>
  static Il2CppAssetBundle filmBundle;
  static Shader filmShader;
  /// <summary>
  /// Material of every water mesh, created on the first touch by StartWater.
  /// </summary>
  Material film;
  bool waterFailed;
  /// <summary>
  /// Water meshes, oldest first; WaterAt searches them newest first.
  /// </summary>
  readonly System.Collections.Generic.List<Batch> water = new System.Collections.Generic.List<Batch>();
  /// <summary>
  /// Wet spots made locally, grouped by surface key, until SendWater packs them.
  /// </summary>
  readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Mark>> wetOutgoing
      = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Mark>>();
  /// <summary>Where the state is written. Guests keep it in memory and are restored by the host.</summary>
  public Paint(string folder)
  {
    // A null folder makes this a guest: File.Exists(null) is false, so nothing loads, and Save
    // returns early.
    path = folder == null ? null : Path.Combine(folder, "Drip.bin");
    // A 128 by 128 brush with mipmaps. Every pixel is white, so alpha shapes the dab and the
    // vertex colour supplies the hue.
    texture = new Texture2D(128, 128, TextureFormat.RGBA32, true);
    // A fixed seed makes the noise, and so the brush, identical on every run.
    var variation = new System.Random(87);
    for (int row = 0; row < 128; row++)
      for (int column = 0; column < 128; column++)
      {
        // Distance from the centre as a fraction of half the width: 0 at the centre, 1 at the
        // middle of an edge. Coverage stays 1 up to 0.16 and falls smoothly to 0 at 0.97. At 0.5
        // it is about 0.62, so alpha there ranges from 0.34 to 0.62.
        float distance = new Vector2(column - 63.5f, row - 63.5f).magnitude / 64f;
        // Solid in the middle and fading towards the edge, with noise, like dried gouache.
        float coverage = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.16f, 0.97f, distance));
        float noise = (float)variation.NextDouble();
        float alpha = coverage * (0.55f + 0.45f * noise);
        // Sparse denser speckles near the rim.
        if (distance > 0.6f && noise > 0.955f && distance < 0.98f) alpha += 0.24f;
        texture.SetPixel(column, row, new Color(1f, 1f, 1f, alpha));
      }
    // Builds the mipmaps and makes the texture no longer readable, which frees its CPU copy.
    texture.Apply(true, true);
    // Sprites/Default multiplies the texture by the vertex colour, which is how each mark's ink
    // tints the white brush.
    ink = new Material(Shader.Find("Sprites/Default")) { mainTexture = texture };
    // Loaded strokes are drawn before networking starts; the host later sends them to each guest
    // that joins.
    try
    {
      if (File.Exists(path)) Load();
      // Connect throws when the bus cannot start, so construction fails with it.
      Connect();
    }
    catch
    {
      // No instance is handed out to dispose later, so what was made so far is released here.
      Dispose();
      throw;
    }
  }

  string Key(Collider surface)
  {
    // The key runs from the root to the collider: each level is the escaped name and its sibling
    // index, followed by the collider's index on its object. A second collider on "Wall 2", fourth
    // child of root "Level", gives "/Level#0/Wall%202#3:1". Escaping turns any '/', '#' or ':' in
    // a name into percent codes, so Resolve can split on them.
    int id = surface.GetInstanceID();
    if (keys.TryGetValue(id, out string key)) return key;
    string route = "";
    for (var node = surface.transform; node != null; node = node.parent)
      route = "/" + System.Uri.EscapeDataString(node.name) + "#" + node.GetSiblingIndex() + route;
    // Its position among whatever else is on the object is what tells them apart.
    var pieces = surface.GetComponents<Collider>();
    for (int index = 0; index < pieces.Length; index++)
      if (pieces[index] == surface) { route += ":" + index; break; }
    keys[id] = route;
    surfaces[route] = surface;
    return route;
  }

  /// <summary>Paints one spot at a hit, into the local stroke or into the stroke given by owner.</summary>
  public System.Guid Dab(RaycastHit hit, float radius, Color color, System.Guid owner = default)
  {
    // With no owner, the mark goes to the local active stroke, and the first press starts that
    // stroke. Starting one clears redo, because a new stroke replaces what was undone.
    var surface = hit.collider;
    if (owner == default && active == null)
    {
      active = new Stroke { Author = NativeBus.LocalPlayerId };
      Insert(active);
      redo.Clear();
    }
    var host = surface.transform;
    // Stored in the collider's local space, so marks stay on moving objects and survive saving and
    // replay.
    var mark = new Mark
    {
      Point = host.InverseTransformPoint(hit.point),
      Normal = host.InverseTransformDirection(hit.normal),
      Radius = radius,
      Ink = color
    };
    var stroke = owner == default ? active : byId[owner];
    stroke.Marks.Add((Key(surface), mark));
    Draw(stroke, surface, mark, stroke.Order);
    // Being pending makes Sync send the new mark with its next batch.
    pending.Add(stroke);
    return stroke.Id;
  }

  /// <summary>Adds one mark of a stroke to its meshes.</summary>
  void Draw(Stroke stroke, Collider surface, Mark mark, int order)
  {
    // Erasing is one stamp at the size of the sponge.
    if (mark.Radius < 0f) { Erase(surface, mark, stroke, null); return; }
    // A mark on the same surface as the previous one continues in the last mesh. A mark rejected
    // as not visible stays in Marks and is tried again by any later replay.
    var list = stroke.Parts;
    if (list.Count == 0 || list[^1].Surface != surface)
    {
      // A new surface is only started where the mark can actually be seen.
      if (!Targets.Visible(surface, surface.transform.TransformPoint(mark.Point))) return;
    }
    // A new mesh starts when the surface changes or the last is full, so marks that alternate
    // between two walls start a new mesh at every switch.
    if (list.Count == 0 || list[^1].Surface != surface || list[^1].Full)
      list.Add(new Batch(surface, ink, System.Math.Min(32000, order)));
    var batch = list[^1];
    batch.Stamp(mark);
    dirty.Add(batch);
  }

  /// <summary>Lets go of the stroke, so that the next press starts a new one.</summary>
  public void End() => active = null;

  /// <summary>Puts back the last stroke of this player, or brings a later one forward again.</summary>
  public void Undo(bool forward)
  {
    // Ends the active stroke first, so that later presses start a new stroke instead of adding to
    // one just taken back or restored.
    End();
    if (forward && redo.Count > 0)
    {
      // A redone stroke counts as new: Sent 0 resends all its marks, Order 0 lets Insert put it on
      // top, and a new id keeps it apart from the removed id that guests may have cancelled.
      var back = redo.Pop();
      back.Sent = 0;
      back.Order = 0;
      back.Id = System.Guid.NewGuid();
      Insert(back);
      Replay(back, back.Order);
      pending.Add(back);
    }
    else if (!forward && strokes.Count > 0)
    {
      // Only the local player's own last stroke. Erasing counts, so that a mistaken wipe
      // can be taken back as well.
      var stroke = strokes.FindLast(s => s.Author == NativeBus.LocalPlayerId);
      if (stroke == null) return;
      // Only a stroke that reached the other players needs a removal packet.
      if (stroke.Sent > 0) SendChange(Removal(stroke.Id));
      Drop(stroke);
      redo.Push(stroke);
    }
  }

  /// <summary>Puts back the exact spot and size of each stamp, without repainting the
  /// whole surface from scratch.</summary>
  void Replay(Stroke stroke, int order)
  {
    // Marks whose surface is unknown or destroyed are skipped but stay in the stroke. order only
    // sets the stacking of meshes that Draw creates.
    foreach (var (name, mark) in stroke.Marks)
      if (surfaces.TryGetValue(name, out Collider surface) && surface != null)
        Draw(stroke, surface, mark, order);
  }

  public void Flush()
  {
    // Only meshes that changed this frame, however much has been drawn over time.
    foreach (var batch in dirty) batch.Flush();
    dirty.Clear();
  }

  // -- saving -----------------------------------------------------------------
  /// <summary>Writes every stroke to the save folder, through a temporary file.</summary>
  public void Save()
  {
    // Guests have no path and never save.
    if (path == null) return;
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Written to a temporary file and then moved over the save, so a write that fails midway
    // leaves the previous save whole.
    using (var writer = new BinaryWriter(File.Create(path + ".tmp")))
    {
      writer.Write(Format);
      // Surfaces repeat a lot, so that we only write each name once
      var names = strokes.SelectMany(s => s.Marks).Select(m => m.surface).Distinct().Select((key, i) => (key, i)).ToDictionary(x => x.key, x => x.i);
      // Each mark then stores a 4-byte index into this list instead of its key. Two strokes on one
      // wall and one on a floor give two names.
      writer.Write(names.Count);
      // One entry per surface, in the order that it was found
      foreach (var name in names.Keys) writer.Write(name);
      writer.Write(strokes.Count);
      foreach (var stroke in strokes)
      {
        // Per stroke: the author, the mark count, then 36 bytes per mark: surface index, point,
        // normal, radius and four ink bytes.
        writer.Write(stroke.Author);
        writer.Write(stroke.Marks.Count);
        foreach (var (surface, mark) in stroke.Marks)
        {
          writer.Write(names[surface]);
          Write(writer, mark.Point);
          Write(writer, mark.Normal);
          writer.Write(mark.Radius);
          writer.Write(mark.Ink.r);
          writer.Write(mark.Ink.g);
          writer.Write(mark.Ink.b);
          writer.Write(mark.Ink.a);
        }
      }
    }
    File.Move(path + ".tmp", path, true);
    MelonLogger.Msg($"Drip saved {strokes.Count} strokes");
  }
  static void Write(BinaryWriter writer, Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
  static Vector3 Read(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

  void Load()
  {
    using var reader = new BinaryReader(File.OpenRead(path));
    string format = reader.ReadString();
    if (format != "Drip1" && format != "Drip2" && format != "Drip3")
      throw new InvalidDataException("Unknown Drip format");
    var names = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray();
    int count = reader.ReadInt32();
    for (int index = 0; index < count; index++)
    {
      // Files tagged Drip1 have no author field, so their strokes are given to the local player.
      // The other two tags read an author string.
      var stroke = new Stroke { Author = format == "Drip1" ? NativeBus.LocalPlayerId : reader.ReadString() };
      int marks = reader.ReadInt32();
      for (int entry = 0; entry < marks; entry++)
        stroke.Marks.Add((names[reader.ReadInt32()], new Mark
        {
          Point = Read(reader),
          Normal = Read(reader),
          Radius = reader.ReadSingle(),
          Ink = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte())
        }));
      Insert(stroke);
      // Counted as already sent, so ReceiveClient packs every loaded mark for each guest that
      // joins.
      stroke.Sent = marks;
    }
    // Reconstructed now, in the order that the save recorded them.
    foreach (var name in names) Resolve(name);
    // Strokes are replayed with stacking orders 1, 2, 3 in file order, and one Flush uploads all
    // their meshes.
    for (int index = 0; index < count; index++) Replay(strokes[index], index + 1);
    Flush();
  }

  Collider Resolve(string name)
  {
    // The root is first looked up by name at the scene root; a spawned copy whose name ends in
    // (Clone) is also looked up anywhere. At each further level, the child at the recorded sibling
    // index is preferred if its name still matches, and otherwise the first child of that name is
    // taken.
    if (surfaces.TryGetValue(name, out Collider known)) return known;
    var route = name.Split('/');
    var pieces = route[1].Split('#');
    string root = System.Uri.UnescapeDataString(pieces[0]);
    var node = GameObject.Find("/" + root)?.transform;
    if (node == null && root.EndsWith("(Clone)", System.StringComparison.Ordinal))
      node = GameObject.Find(root)?.transform;
    for (int step = 2; step < route.Length && node != null; step++)
    {
      // The last level also carries ':index', so it is split on both separators; the second piece
      // is always the sibling index.
      var level = route[step].Split('#', ':');
      level[0] = System.Uri.UnescapeDataString(level[0]);
      int at = int.Parse(level[1]);
      var child = at < node.childCount ? node.GetChild(at) : null;
      node = child != null && child.name == level[0] ? child : node.Find(level[0]);
    }
    if (node == null)
    {
      // The path may pass through a spawned copy that now sits at the scene root.
      for (int first = 2; first < route.Length; first++)
      {
        // For each level named as a spawned copy, the rest of the path is looked up from the scene
        // root by name only, ignoring sibling indices.
        if (!System.Uri.UnescapeDataString(route[first].Split('#')[0]).EndsWith(
          "(Clone)", System.StringComparison.Ordinal)) continue;
        var tail = string.Join("/", route.Skip(first).Select(piece =>
          System.Uri.UnescapeDataString(piece.Split('#')[0])));
        node = GameObject.Find("/" + tail)?.transform;
        if (node != null) break;
      }
    }
    // The number after the last ':' picks the collider among those on the object, counted the same
    // way Key counts them.
    var colliders = node?.GetComponents<Collider>();
    var last = name.Split(':');
    int number = int.Parse(last[last.Length - 1]);
    if (colliders != null && number >= 0 && number < colliders.Length)
      return surfaces[name] = colliders[number];
    // Still recorded as absent, so that it is not looked for again on every trace.
    MelonLogger.Warning("Drip could not locate surface " + name);
    return surfaces[name] = null;
  }

  public void Dispose()
  {
    // Destroys the water, removes the network handlers, then destroys every stroke's meshes and
    // the shared ink. The static shader bundle is kept.
    ClearWater();
    Disconnect();
    foreach (var stroke in strokes) stroke.Clear();
    Object.Destroy(ink);
    Object.Destroy(texture);
  }

  /// <summary>Registers a stroke and gives it its stacking order.</summary>
  void Insert(Stroke s)
  {
    // The host numbers every stroke itself; a guest keeps the order the host gave.
    if (s.Order == 0 || path != null) s.Order = ++sequence;
    // With sequence at 5, the host gives a new stroke 6. A guest that receives order 9 keeps 9 and
    // raises sequence to 9, so its own next stroke starts at 10 until the host renumbers it.
    sequence = System.Math.Max(sequence, s.Order);
    strokes.Add(s);
    byId.Add(s.Id, s);
  }

  void Drop(Stroke s)
  {
    // Taken out of pending so that Sync sends nothing more for a stroke that no longer exists.
    pending.Remove(s);
    byId.Remove(s.Id);
    // Late packets of a stroke this guest took back must not bring it back.
    if (path == null && s.Author == NativeBus.LocalPlayerId) cancelled.Add(s.Id);
    strokes.Remove(s);

    // Its meshes are about to be destroyed and must not be flushed any more.
    foreach (var batch in s.Parts) dirty.Remove(batch);
    // A cleaning stroke that came after this one still holds what it removed of it,
    // and would bring it back the moment it is erased instead.
    foreach (var later in strokes)
      if (later.Order > s.Order && later.Removed.Count > 0)
        foreach (var batch in s.Parts) later.Removed.Remove(batch);
    // The meshes are destroyed but the marks remain, which lets Undo push the stroke for redo.
    s.Clear();

    // Taking back an erasing stroke brings back what it removed. With later erasing
    // strokes, everything is repainted so that those still apply.
    if (s.Marks.Count > 0 && s.Marks[0].mark.Radius < 0f)
    {
      if (strokes.Any(x => x.Order > s.Order && x.Marks.Count > 0 && x.Marks[0].mark.Radius < 0f))
        Reapply();
      else foreach (var (batch, removed) in s.Removed)
      {
        // Meshes whose surface was destroyed are skipped.
        if (batch.Surface == null) continue;
        batch.Restore(removed);
        dirty.Add(batch);
      }
      s.Removed.Clear();
    }
  }

  // -- networking -------------------------------------------------------------
  /// <summary>Starts listening to the other players.</summary>
  void Connect()
  {
    if (!NativeBus.Start())
      throw new System.InvalidOperationException("Drip network manager unavailable");
    // Both handlers are added whatever the role; each one checks path and ignores traffic meant
    // for the other role.
    NativeBus.HostReceived += ReceiveClient;
    NativeBus.ClientReceived += ReceiveHost;
    // The host owns the canvas; a guest has to join it first.
    joined = path != null;
  }

  void Disconnect()
  {
    NativeBus.HostReceived -= ReceiveClient;
    NativeBus.ClientReceived -= ReceiveHost;
    NativeBus.Stop();
  }

  /// <summary>The packet that takes back a stroke everywhere.</summary>
  static string Removal(System.Guid id) => "-" + id.ToString("N");

  /// <summary>Packs a run of marks on one surface into one packet.</summary>
  static string Pack(Stroke s, int start, int limit, out int end)
  {
    // Packet layout, base64 encoded: 16-byte id, author, order, index of the first mark, surface
    // key, then 32 bytes per mark. A run stops at limit, at MarksPerPacket marks, or where the
    // surface changes, and end tells where the next run starts.
    using var memory = new MemoryStream();
    using var writer = new BinaryWriter(memory);
    string surface = s.Marks[start].surface;
    end = start + 1;
    while (end < limit && end - start < MarksPerPacket
      && s.Marks[end].surface == surface) end++;
    writer.Write(s.Id.ToByteArray());
    writer.Write(s.Author);
    writer.Write(s.Order);
    writer.Write(start);
    writer.Write(surface);
    for (int index = start; index < end; index++)
    {
      var m = s.Marks[index].mark;
      Write(writer, m.Point); Write(writer, m.Normal);
      writer.Write(m.Radius);
      writer.Write(m.Ink.r); writer.Write(m.Ink.g);
      writer.Write(m.Ink.b); writer.Write(m.Ink.a);
    }
    return System.Convert.ToBase64String(memory.ToArray());
  }

  void SendChange(string packet)
  {
    // A guest queues packets for the host only. The host copies each packet into every joined
    // guest's queue, including the queue of the guest it came from.
    if (path == null) outgoing.Enqueue(packet);
    else foreach (var queue in peers.Values) queue.Enqueue(packet);
  }

  public void Sync()
  {
    // Expired water is removed first. Then a guest not yet greeted asks the host with "?" every 4
    // seconds.
    DryWater();
    float now = Time.unscaledTime;
    if (!joined && now >= nextJoin)
    {
      nextJoin = now + 4f;
      NativeBus.SendToHost("?");
    }
    // Every 0.06 seconds, wet spots and unsent marks are packed; each pending stroke is packed in
    // runs until Sent reaches its mark count.
    if (now >= nextBatch)
    {
      SendWater();
      nextBatch = now + 0.06f;
      // Only what has not reached the other players yet.
      foreach (var stroke in pending)
        while (stroke.Sent < stroke.Marks.Count)
          SendChange(Pack(stroke, stroke.Sent, stroke.Marks.Count, out stroke.Sent));
      pending.Clear();
    }
    if (path == null)
    {
      // At most six packets leave each queue per call, so a large backlog, such as a whole canvas
      // for a new guest, is spread over many calls. A packet is dequeued only after the send
      // returns.
      if (joined) for (int count = 0; count < 6 && outgoing.Count > 0; count++)
      {
        NativeBus.SendToHost(outgoing.Peek());
        outgoing.Dequeue();
      }
      return;
    }
    foreach (var (network, queue) in peers.ToArray())
    {
      // A peer with no player id has left, so its queue is dropped.
      if (string.IsNullOrEmpty(NativeBus.PeerPlayerId(network)))
      {
        peers.Remove(network);
        continue;
      }
      try
      {
        for (int count = 0; count < 6 && queue.Count > 0; count++)
        {
          NativeBus.SendToPeer(network, queue.Peek());
          queue.Dequeue();
        }
      }
      catch (System.Exception exception)
      {
        peers.Remove(network);
        MelonLogger.Warning("Drip peer disconnected during sync: " + exception.Message);
      }
    }
  }

  /// <summary>The host's side: greets joining guests and takes their changes.</summary>
  void ReceiveClient(int peer, string packet)
  {
    if (path == null) return;
    string player = NativeBus.PeerPlayerId(peer);
    if (string.IsNullOrEmpty(player)) return;
    // A join request replaces any earlier queue for this peer. The queue starts with the greeting
    // "!", followed by every stroke up to its Sent count.
    if (packet == "?")
    {
      var queue = new System.Collections.Generic.Queue<string>();
      peers[peer] = queue;
      queue.Enqueue("!");
      // Every stroke goes out right behind the greeting.
      foreach (var stroke in strokes) for (int sent = 0; sent < stroke.Sent; )
        queue.Enqueue(Pack(stroke, sent, stroke.Sent, out sent));
      MelonLogger.Msg($"Drip host queued {strokes.Count} strokes for peer {peer}");
      return;
    }
    // Changes are only taken from a peer that has joined.
    if (peers.ContainsKey(peer)) Apply(packet, player);
  }

  void ReceiveHost(string packet)
  {
    if (path != null) return;
    // The greeting sets joined, which lets Sync start sending the queued outgoing packets.
    if (packet == "!") { joined = true; MelonLogger.Msg("Drip joined host canvas"); return; }
    Apply(packet, null);
  }

  /// <summary>
  /// Applies a packet from the host, or from the guest named by sender, and passes a
  /// guest's changes on to everyone.
  /// </summary>
  void Apply(string packet, string sender)
  {
    // Water shares the channel and checks its packets itself.
    if (packet.StartsWith("~")) { ReceiveWater(packet, sender); return; }
    // A removal carries only the stroke's id.
    if (packet.StartsWith("-"))
    {
      // A removal from the host (sender null) is always carried out. A guest may only take back
      // its own strokes, and the host then relays that removal.
      if (!System.Guid.TryParseExact(packet[1..], "N", out System.Guid gone)) return;
      // The id is taken out of cancelled, since its removal has now arrived.
      cancelled.Remove(gone);
      if (byId.TryGetValue(gone, out Stroke doomed)
        && (sender == null || sender == doomed.Author))
      {
        Drop(doomed);
        if (sender != null) SendChange(packet);
      }
      return;
    }
    // Bounded, so that one packet cannot be arbitrarily large.
    if (packet.Length > 16384) throw new InvalidDataException("Oversized Drip batch");
    using var memory = new MemoryStream(System.Convert.FromBase64String(packet));
    using var reader = new BinaryReader(memory);
    // Header first. An id this guest cancelled stops processing before anything else is read.
    var id = new System.Guid(reader.ReadBytes(16));
    if (cancelled.Contains(id)) return;
    string author = reader.ReadString();
    int order = reader.ReadInt32();
    int start = reader.ReadInt32();
    string surface = reader.ReadString();
    // What follows the header must be whole 32-byte marks, no more than MarksPerPacket of them. A
    // guest's packet must name that guest as author, and the key must be shaped like one Key
    // makes.
    long payload = memory.Length - memory.Position;
    if (id == System.Guid.Empty || author.Length > 128
      || (sender != null && sender != author)
      || payload <= 0 || payload % 32 != 0 || payload > 32 * MarksPerPacket
      || surface.Length > 4096 || !surface.StartsWith("/") || !surface.Contains(':'))
      throw new InvalidDataException("Invalid Drip stroke header");
    var marks = new System.Collections.Generic.List<Mark>();
    while (memory.Position < memory.Length)
    {
      var mark = new Mark
      {
        Point = Read(reader),
        Normal = Read(reader),
        Radius = reader.ReadSingle(),
        Ink = new Color32(reader.ReadByte(), reader.ReadByte(),
          reader.ReadByte(), reader.ReadByte())
      };
      // Points must lie within 1e7 of the origin, and a normal's squared length must be within
      // 0.05 of 1. A paint radius must lie in [0.001, 0.34], and an erasing mark must carry
      // exactly the sponge's negative radius.
      bool validWater = mark.Point.sqrMagnitude < 1e14f
        && Mathf.Abs(mark.Normal.sqrMagnitude - 1f) < 0.05f;
      bool validPaint = validWater && mark.Radius >= 1e-3f && mark.Radius <= 0.34f;
      bool validErase = validWater && mark.Radius == -WipeRadius;
      if (!validPaint && !validErase) throw new InvalidDataException("Invalid Drip stroke sample");
      marks.Add(mark);
    }
    // An existing stroke with this id but a different author is left alone.
    bool replace = byId.TryGetValue(id, out Stroke target);
    if (replace && target.Author != author) return;
    // A stroke either paints or erases, never both.
    bool wiping = marks[0].Radius < 0f;
    if (marks.Any(m => m.Radius < 0f != wiping)
      || (replace && target.Marks[0].mark.Radius < 0f != wiping))
      throw new InvalidDataException("Mixed paint and sponge batch");
    // A guest receiving its own marks relayed by the host: the marks are already here, so only the
    // host's order is taken over. Strokes are re-sorted and erasing is redone, because the
    // stacking changed. A stroke drawn locally as 10 that the host numbered 12 now stacks above
    // the host's stroke 11.
    if (sender == null && replace && author == NativeBus.LocalPlayerId
      && target.Marks.Count > start)
    {
      // Our own stroke passed back by the host: only the order it gave is taken over.
      if (order != target.Order)
      {
        target.Order = order;
        foreach (var batch in target.Parts) batch.Sort(order);
        strokes.Sort((a, b) => a.Order.CompareTo(b.Order));
        Reapply();
      }
      return;
    }
    // Runs must arrive in sequence: a new stroke must start at 0 and a known one must continue at
    // its count, so duplicate or skipped runs are dropped. With 96 marks held, only a run starting
    // at 96 is accepted.
    if (start != (replace ? target.Marks.Count : 0)) return;
    // If the surface cannot be found, the marks are still recorded but not drawn.
    var found = Resolve(surface);
    if (!replace)
    {
      // A guest's Insert keeps this order; the host's Insert replaces it with the next number.
      target = new Stroke { Id = id, Author = author, Order = order };
      Insert(target);
      // Strokes arrive over the network in whatever order the packets happen to reach
      // this canvas, which is no longer the order they were painted in.
      if (sender == null) strokes.Sort((a, b) => a.Order.CompareTo(b.Order));
    }
    foreach (var mark in marks)
    {
      target.Marks.Add((surface, mark));
      if (found != null) Draw(target, found, mark, target.Order);
    }
    // Everything received counts as sent, so pending never sends these marks out again.
    target.Sent = target.Marks.Count;
    // Later erasing has to apply to the new marks as well.
    if (!wiping && strokes.Any(x => x.Order > target.Order
      && x.Marks.Count > 0 && x.Marks[0].mark.Radius < 0f)) Reapply();
    // On the host, the accepted run is packed again, with the order the host gave, and queued to
    // every guest.
    if (sender != null) SendChange(Pack(target, start, target.Sent, out _));
  }

  // -- gouache ----------------------------------------------------------------
  /// <summary>
  /// Written back to the film every frame, even the zero values that switch it off, so
  /// that a reused material never looks back at where a finished contact used to be.
  /// </summary>
  public void Contact(Vector3 point, float pressure)
  {
    // Does nothing until StartWater has created the film.
    if (film != null) film.SetVector("_Pad", new Vector4(point.x, point.y, point.z, pressure));
  }

  /// <summary>Loads its bundled shader only when something has actually been touched.</summary>
  bool StartWater()
  {
    // After one failed load, wiping goes on without water.
    if (waterFailed) return false;
    if (film != null) return true;
    try
    {
      if (filmShader == null)
      {
        // Loaded once and kept across sessions.
        using var stream = typeof(Paint).Assembly
            .GetManifestResourceStream("Drip.Art.dripfilm");
        using var copy = new MemoryStream();
        // The resource stream is copied into memory because the bundle is loaded from a byte
        // array.
        stream.CopyTo(copy);
        // ??= reuses a bundle already loaded by an earlier attempt or instance.
        filmBundle ??= Il2CppAssetBundleManager.LoadFromMemory(copy.ToArray());
        filmShader = filmBundle.LoadAsset<Shader>("Assets/Film.shader");
        if (filmShader == null || !filmShader.isSupported)
          throw new InvalidDataException("Unsupported water shader");
      }
      film = new Material(filmShader);
      // _Now uses the same Time.time clock that stamps vertex times, and DryWater updates it on
      // every call.
      film.SetFloat("_Now", Time.time);
      return true;
    }
    catch (System.Exception error)
    {
      waterFailed = true;
      // A shader that failed its check is not kept, so a later instance checks it again.
      filmShader = null;
      MelonLogger.Warning("Drip water unavailable, cleaning continues: " + error);
      return false;
    }
  }

  /// <summary>Wets the surface where the sponge touched it, and queues that for the other players.</summary>
  public void Dampen(RaycastHit hit)
  {
    var surface = hit.collider;
    var host = surface.transform;
    var mark = new Mark
    {
      Point = host.InverseTransformPoint(hit.point),
      Normal = host.InverseTransformDirection(hit.normal),
      Radius = WipeRadius
    };
    // Returns when no water was added or renewed, such as on a second touch of a still fresh spot,
    // so nothing is sent.
    if (!WaterAt(surface, mark)) return;
    // A host without guests has nobody to tell.
    if (path != null && peers.Count == 0) return;
    // Spots are grouped by surface key so that SendWater writes each key once per packet.
    var key = Key(surface);
    if (!wetOutgoing.TryGetValue(key, out var list))
      wetOutgoing[key] = list = new System.Collections.Generic.List<Mark>();
    list.Add(mark);
  }

  bool WaterAt(Collider surface, Mark m)
  {
    // Layers of this surface are searched newest first. A nearby spot is refreshed rather than
    // stacked; otherwise the newest layer with room takes the spot, and a new layer is made if
    // none has room.
    if (!StartWater()) return false;
    float now = Time.time;
    var scale = surface.transform.lossyScale;
    Batch room = null;
    for (int index = water.Count - 1; index >= 0; index--)
    {
      var layer = water[index];
      if (layer.Surface != surface) continue;
      if (layer.Refresh(m, scale, now, out bool renewed))
      {
        // Only a renewed spot needs uploading.
        if (renewed) dirty.Add(layer);
        // True only when the spot was restarted, so a touch within 0.8 seconds of the last one is
        // neither uploaded nor sent.
        return renewed;
      }
      // New spots go into the newest layer of this surface that still has room.
      if (room == null && !layer.Full) room = layer;
    }
    if (room == null)
    {
      // Water meshes sort at -1, below paint, and their timing starts now.
      room = new Batch(surface, film, -1, water: true)
      { times = new System.Collections.Generic.List<Vector2>(), Spots = new System.Collections.Generic.List<Batch.Spot>(), LastWet = now };
      water.Add(room);
    }
    // A stamp that found no face adds no spot, and a layer just made for it stays empty until it
    // expires.
    if (!room.AddWater(m, now)) return false;
    dirty.Add(room);
    return true;
  }

  void DryWater()
  {
    // The film exists here, because layers are only made after StartWater has succeeded.
    if (water.Count == 0) return;
    float now = Time.time;
    film.SetFloat("_Now", now);
    for (int index = water.Count - 1; index >= 0; index--)
    {
      var layer = water[index];
      // A layer lives while its surface exists and it was wetted within the last 20 seconds.
      // Refreshing any one of its spots keeps the whole layer alive.
      if (layer.Surface != null && now - layer.LastWet < Lifetime) continue;
      dirty.Remove(layer);
      layer.Dispose();
      water.RemoveAt(index);
    }
  }

  void ClearWater()
  {
    // Destroys every layer and the film; the shared shader stays loaded.
    foreach (var layer in water) layer.Dispose();
    water.Clear();
    if (film != null) Object.Destroy(film);
  }

  /// <summary>Sends the queued wet spots, at most 48 to a packet.</summary>
  void SendWater()
  {
    // Each packet holds the surface key, then 24 bytes per spot for point and normal. 100 spots on
    // one wall go out as packets of 48, 48 and 4.
    foreach (var (key, list) in wetOutgoing)
      for (int start = 0; start < list.Count; start += 48)
      {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write(key);
        for (int index = start; index < System.Math.Min(start + 48, list.Count); index++)
        {
          Write(writer, list[index].Point); Write(writer, list[index].Normal);
        }
        SendChange("~" + System.Convert.ToBase64String(memory.ToArray()));
      }
    wetOutgoing.Clear();
  }

  void ReceiveWater(string packet, string sender)
  {
    // The size is bounded before decoding. The body must be whole 24-byte spots, at most 48 of
    // them, and the key must be shaped like one Key makes.
    if (packet.Length > 16384) throw new InvalidDataException("Oversized water packet");
    using var memory = new MemoryStream(System.Convert.FromBase64String(packet[1..]));
    using var reader = new BinaryReader(memory);
    string key = reader.ReadString();
    long bytes = memory.Length - memory.Position;
    if (bytes <= 0 || bytes % 24 != 0 || bytes > 24 * 48 || key.Length > 4096
      || !key.StartsWith("/") || !key.Contains(':')) throw new InvalidDataException("Invalid water packet");
    // Spots on surfaces that cannot be found are dropped without an error.
    var surface = Resolve(key);
    if (surface == null) return;
    var host = surface.transform;
    bool applied = false;
    while (memory.Position < memory.Length)
    {
      var point = Read(reader); var normal = Read(reader);
      if (point.sqrMagnitude >= 1e14f || Mathf.Abs(normal.sqrMagnitude - 1) >= 0.05f)
        throw new InvalidDataException("Invalid water sample");
      // Only where the spot is visible on this surface.
      if (Targets.Visible(surface, host.TransformPoint(point)))
        applied |= WaterAt(surface, new Mark { Point = point, Normal = normal, Radius = WipeRadius });
    }
    // The host passes a guest's water on to everyone else.
    if (sender != null && applied) SendChange(packet);
  }

  // -- sponge -----------------------------------------------------------------
  /// <summary>Erases only the strokes that this mesh actually holds, and remembers what it removed.</summary>
  public bool Scrub(RaycastHit hit, System.Collections.Generic.List<Color32> picked)
  {
    // The sponge mark carries a negative radius, which is how Draw, Apply and Drop tell erasing
    // from painting.
    var surface = hit.collider;
    var host = surface.transform;
    var mark = new Mark
    {
      Point = host.InverseTransformPoint(hit.point),
      Normal = host.InverseTransformDirection(hit.normal),
      Radius = -WipeRadius
    };
    // A new stroke is only kept if it erased something.
    var stroke = active ?? new Stroke { Author = NativeBus.LocalPlayerId };
    if (!Erase(surface, mark, stroke, picked)) return false;
    // The stroke is inserted only after a successful erase. While its Order is still 0, Erase
    // treats every existing stroke as earlier.
    if (active == null)
    {
      active = stroke;
      Insert(active);
      redo.Clear();
    }
    // The mark is recorded without being drawn again, since Erase has already hidden the vertices.
    active.Marks.Add((Key(surface), mark));
    pending.Add(active);
    return true;
  }

  /// <summary>Erasing hides vertices of earlier strokes rather than deleting them, so
  /// that it can be undone.</summary>
  bool Erase(Collider surface, Mark mark, Stroke stroke, System.Collections.Generic.List<Color32> picked)
  {
    bool touched = false;
    var host = surface.transform;
    var world = host.localToWorldMatrix;
    var scale = host.lossyScale;
    // A near-zero scale determinant is refused, because Wipe divides the normal by each scale
    // component.
    if (System.Math.Abs(scale.x * scale.y * scale.z) < 1e-12f) return false;
    // Only strokes stacked below the eraser are touched, so replaying an eraser never hides paint
    // added after it. Eraser 7 hides strokes 3 and 5, but not 9.
    foreach (var other in strokes)
      // Only strokes that were there before.
      if (stroke.Order == 0 || other.Order < stroke.Order)
        foreach (var batch in other.Parts)
        {
          if (batch.Surface != surface) continue;
          if (!batch.Wipe(stroke, mark, world, scale, out Color32 paint)) continue;
          dirty.Add(batch);
          // Each erased colour is added to picked only once.
          if (picked != null && !picked.Contains(paint)) picked.Add(paint);
          touched = true;
        }
    return touched;
  }

  void Reapply()
  {
    // Rebuilds the erased state from scratch. Every mesh first gets its original alpha back, then
    // the erasers replay in list order, each recording its hidden vertices anew.
    foreach (var stroke in strokes)
      foreach (var batch in stroke.Parts)
        if (batch.Surface != null)
        {
          batch.Restore();
          dirty.Add(batch);
        }
    // Then every erasing stroke is applied again, in order.
    foreach (var stroke in strokes)
      if (stroke.Marks.Count > 0 && stroke.Marks[0].mark.Radius < 0f)
      {
        // Cleared first, because the old indices would otherwise sit alongside the ones this
        // replay records.
        stroke.Removed.Clear();
        Replay(stroke, stroke.Order);
      }
  }
}
