using System;
using System.Collections.Generic;
using GladiatorArena.Data;
using UnityEngine;

namespace GladiatorArena.UI;

/// Renders a live 3D portrait of every monster type by photographing a real spawned copy inside a 256x256
/// RenderTexture off to the side. Uses three lights of its own so the result doesn't depend on where the
/// monster is standing. Spawning is impossible in the shop/menu, so this has to run later - after a lobby or
/// arena load - and a monster's game object can tear itself down mid-spawn, so every step is guarded.
internal static class PortraitCache
{
    /// <summary>
    /// Portraits are square; Photograph renders and reads back exactly this many pixels per side.
    /// </summary>
    private const int Size = 256;
    private static readonly Vector3 StudioPos = new(0, -4000, 0); // far from everything
    private const int StudioLayer = 31;                           // unused by the game - rendered by our camera alone

    /// <summary>
    /// Both sets ignore case, so ids differing only in case share one cached portrait or one
    /// failure mark.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Portraits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An id in here is never attempted again by RenderInto or EnsureAll, whether its render threw
    /// or came back blank.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.OrdinalIgnoreCase);

    /// A monster's special icon if it has one, otherwise the live 3D render.
    public static Texture2D Get(string id)
    {
        var icon = SpecialIcons.For(id);
        if (icon != null) return icon;
        // The null check keeps a null id away from TryGetValue, which throws on a null key. The
        // portrait != null test also rejects a texture Unity has already destroyed.
        return id != null && Portraits.TryGetValue(id, out var portrait) && portrait != null ? portrait : null;
    }

    // One render per call lets the loading screen tick between monsters instead of freezing on the whole set.
    private static Queue<KeyValuePair<string, EnemySetup>> _todo;

    /// <summary>
    /// The queue is a snapshot taken the first time the roster exists. Ids cached or failed by then
    /// are skipped, and once it drains, calls do nothing until ResetQueue.
    /// </summary>
    public static void WarmUpStep()
    {
        if (_todo == null)
        {
            if (EnemyDirector.instance == null) return; // no roster yet - try again next tick
            _todo = new Queue<KeyValuePair<string, EnemySetup>>();
            foreach (var m in MonsterDatabase.Available())
                if (!Portraits.ContainsKey(m.Id) && !Failed.Contains(m.Id))
                    _todo.Enqueue(new KeyValuePair<string, EnemySetup>(m.Id, m.Setup));
        }

        if (_todo.Count == 0) return;
        var item = _todo.Dequeue();
        RenderInto(item.Key, item.Value);
    }

    /// Forget the queue so the next WarmUpStep rebuilds it (roster not ready yet, or level changed).
    public static void ResetQueue() => _todo = null;

    /// Renders any of these that aren't cached yet, synchronously. Used when a lobby screen needs portraits now.
    public static void EnsureAll(IEnumerable<string> ids)
    {
        // Synchronous, so a long list of uncached ids renders all of them within this one call.
        foreach (var id in ids)
            if (!Portraits.ContainsKey(id) && !Failed.Contains(id))
            {
                var m = MonsterDatabase.ById(id);
                // An id with no setup is marked failed and is not looked up again.
                if (m.Setup != null) RenderInto(id, m.Setup);
                else Failed.Add(id);
            }
    }

    private static void RenderInto(string id, EnemySetup setup)
    {
        // Re-checked because EnsureAll may have rendered or failed this id after WarmUpStep queued
        // it.
        if (Portraits.ContainsKey(id) || Failed.Contains(id) || setup == null) return;
        Texture2D tex = null;
        try { tex = Render(setup); }
        catch (Exception e) { Plugin.Log.LogDebug($"Portrait for {id} failed: {e.Message}"); }
        // A thrown render and a blank render both end in Failed.
        if (tex != null) Portraits[id] = tex;
        else Failed.Add(id);
    }

    private static Texture2D Render(EnemySetup setup)
    {
        var parent = EnemyCatalog.FindEnemyParent(setup);
        if (parent == null) return null;

        // Everything built for the shot is parented under the studio: posed copy, mesh parts,
        // camera and lights. The finally block destroys all of it in one call.
        var studio = new GameObject("MR_PortraitStudio") { hideFlags = HideFlags.HideAndDontSave };
        studio.transform.position = StudioPos;
        try
        {
            // PREFERRED: spawn the real monster. Its own rig drives an Animator, so it comes out standing
            // normally instead of as a lying-down mesh copy.
            var renderers = BuildPosedCopy(parent, studio.transform, setup.name);
            if (renderers == null || renderers.Count == 0)
                renderers = BuildMeshCopy(parent, studio.transform);
            if (renderers.Count == 0) return null;

            var bounds = MainBounds(renderers);
            return Photograph(studio, bounds, ViewFor(setup.name));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(studio);
        }
    }

    /// Clones the monster's own object into the studio, strips the gameplay components, samples its
    /// Animator so it holds an idle pose, and returns its visible renderers.
    private static List<Renderer> BuildPosedCopy(EnemyParent parent, Transform studio, string setupName)
    {
        var src = parent.gameObject;
        // Name path from the root down to the enable-gated child, so the copy can find the same child.
        var enablePath = parent.EnableObject != null ? PathTo(src.transform, parent.EnableObject.transform) : null;

        // The source is switched off so the clone comes out inactive. Its scripts then get no
        // Awake/OnEnable before they are stripped. The finally block restores the source's own
        // state even if Instantiate throws.
        var srcActive = src.activeSelf;
        GameObject copy;
        try { src.SetActive(false); copy = UnityEngine.Object.Instantiate(src, studio); }   // clone inactive so nothing on the copy wakes up
        catch (Exception e) { Plugin.Log.LogDebug($"Portrait clone of {setupName} failed: {e.Message}"); return null; }
        finally { src.SetActive(srcActive); }                                               // hand the real scene copy back the way we found it

        copy.hideFlags = HideFlags.HideAndDontSave;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;

        // Strip everything that runs gameplay, sound, particles or death logic on this copy. Iterate until no
        // more components could be removed - components that others depend on can't go in the same pass.
        // The Transform/MeshFilter/MeshRenderer/SkinnedMeshRenderer/Animator are the parts kept as art.
        for (var pass = 0; pass < 4; pass++)
        {
            var removedAny = false;
            var comps = copy.GetComponentsInChildren<Component>(true);
            for (var i = comps.Length - 1; i >= 0; i--)
            {
                var comp = comps[i];
                // Missing-script slots and components destroyed earlier in this pass show up as
                // null.
                if (comp == null) continue;
                if (comp is Transform || comp is MeshFilter || comp is MeshRenderer || comp is SkinnedMeshRenderer || comp is Animator) continue;
                try { UnityEngine.Object.DestroyImmediate(comp); removedAny = true; } catch { }
            }
            if (!removedAny) break;
        }

        // Activate the enable-gated part. It is part of the mesh already, so this must happen before bounds.
        if (enablePath != null)
        {
            // An empty path means the gate was the root itself.
            var enableChild = enablePath.Length == 0 ? copy.transform : copy.transform.Find(enablePath);
            if (enableChild != null) enableChild.gameObject.SetActive(true);
        }

        // Move every GameObject of the copy to the studio layer so the studio camera sees all its parts.
        // Originals are never touched, so nothing can "show up in the world".
        foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = StudioLayer;

        // Sample two idle frames on the spot with AnimationEvents off, so the pose settles without firing anything.
        copy.SetActive(true);
        // Without includeInactive, only animators under active objects are sampled.
        foreach (var animator in copy.GetComponentsInChildren<Animator>())
        {
            try
            {
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Update(0) applies the start state, then 0.25 seconds are advanced on top of it.
                animator.Update(0f);
                animator.Update(0.25f);
            }
            catch { }
        }

        // Hide any leftover effect renderer by NAME (debug balls, collision shapes) and by SHADER (particles,
        // additive effects).
        var kept = new List<Renderer>();
        foreach (var r in copy.GetComponentsInChildren<Renderer>())
        {
            // Skipped renderers are switched off as well, so they cannot appear in the photo.
            if (!r.enabled || !r.gameObject.activeInHierarchy || IsEffect(r)) { r.enabled = false; continue; }
            if (r is SkinnedMeshRenderer sr) sr.updateWhenOffscreen = true; // bounds must include every bone
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            kept.Add(r);
        }
        return kept;
    }

    /// Fallback when the posed copy yields nothing: a static copy of every visible mesh of the monster,
    /// placed where it sits relative to the root. Skinned meshes show their shared mesh unposed; static
    /// MeshRenderer children use their MeshFilter's mesh.
    private static List<Renderer> BuildMeshCopy(EnemyParent parent, Transform studio)
    {
        var kept = new List<Renderer>();
        var srcRoot = parent.transform;
        // Each part keeps its transform relative to the source root, placed under the studio. A
        // mesh 1.5 units above the root in world space lands at local (0, 1.5, 0).
        var toStudioLocal = srcRoot.worldToLocalMatrix;
        var gate = parent.EnableObject != null ? parent.EnableObject.transform : srcRoot;

        foreach (var r in srcRoot.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer smr)
                mesh = smr.sharedMesh; // skinned mesh, unposed
            else if (r is MeshRenderer)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh; // static MeshRenderer: body, eyes
            }
            if (mesh == null || !r.enabled || IsEffect(r)) continue;
            // The walk stops at the gate without checking it, so parts under an inactive gate
            // object are still copied.
            if (!ActiveBelow(r.transform, gate)) continue; // a disabled ancestor hides it in the real game too

            var go = new GameObject("part") { hideFlags = HideFlags.HideAndDontSave };
            go.layer = StudioLayer;
            go.transform.SetParent(studio, false);
            var local = toStudioLocal * r.transform.localToWorldMatrix;
            go.transform.localPosition = local.GetColumn(3);
            go.transform.localRotation = local.rotation;
            go.transform.localScale = local.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            kept.Add(mr);
        }
        return kept;
    }

    /// <summary>
    /// If top is not an ancestor, the walk checks every ancestor up to the scene root.
    /// </summary>
    private static bool ActiveBelow(Transform t, Transform top)
    {
        for (var x = t; x != null && x != top; x = x.parent)
            if (!x.gameObject.activeSelf) return false;
        return true;
    }

    /// Name path from the parent root down to a descendant, e.g. "Model/Spine/Hat" or "".
    private static string PathTo(Transform root, Transform target)
    {
        if (target == root) return "";
        var parts = new List<string>();
        // If target is not under root, the path runs to the scene root. Find then fails and the
        // gate step is skipped.
        for (var t = target; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
        return string.Join("/", parts);
    }

    /// Which way the portrait camera looks, per monster.
    private static Vector3 ViewFor(string setupName)
    {
        // The returned vector points from the monster toward the camera. A downward vector
        // therefore puts the camera below, looking up. The first matching substring wins.
        var n = (setupName ?? "").ToLowerInvariant();
        if (n.Contains("ceiling") || n.Contains("peeper")) return Quaternion.Euler(50f, -20f, 0f) * Vector3.forward; // body hangs above - look UP at it
        if (n.Contains("tick") || n.Contains("gnome") || n.Contains("head grab") || n.Contains("headgrab"))
            return Quaternion.Euler(-30f, -25f, 0f) * Vector3.forward; // small monsters: look down on them from higher up
        return Quaternion.Euler(-12f, -28f, 0f) * Vector3.forward; // slightly above, quarter view from the right
    }

    private static bool IsEffect(Renderer r)
    {
        // Substring match on the lower-cased name, so any name merely containing these words
        // counts as an effect.
        var name = r.gameObject.name.ToLowerInvariant();
        if (name.Contains("debug") || name.Contains("collision") || name.Contains("effect") ||
            name.Contains("particle") || name.Contains("death") || name.Contains("gib") || name.Contains("trigger"))
            return true;
        foreach (var m in r.sharedMaterials)
            if (m != null && m.shader != null)
            {
                var s = m.shader.name.ToLowerInvariant();
                if (s.Contains("particle") || s.Contains("additive")) return true;
            }
        return false;
    }

    /// Union of the renderers near their own centre - discards a model that ships far-flung junk meshes.
    private static Bounds MainBounds(List<Renderer> renderers)
    {
        var centers = new List<Vector3>();
        foreach (var r in renderers) centers.Add(r.bounds.center);
        var xs = centers.ConvertAll(c => c.x); xs.Sort();
        var ys = centers.ConvertAll(c => c.y); ys.Sort();
        var zs = centers.ConvertAll(c => c.z); zs.Sort();
        var anchor = new Vector3(xs[xs.Count / 2], ys[ys.Count / 2], zs[zs.Count / 2]);

        Bounds? bounds = null;
        foreach (var r in renderers)
            // Far from the median centre or oversized: hidden and left out of the crop.
            if (Vector3.Distance(r.bounds.center, anchor) > 4f || r.bounds.size.magnitude > 12f) r.enabled = false;
            else if (!bounds.HasValue) bounds = r.bounds;
            else { var b = bounds.Value; b.Encapsulate(r.bounds); bounds = b; }

        return bounds ?? renderers[0].bounds;
    }

    private static Texture2D Photograph(GameObject studio, Bounds bounds, Vector3 dir)
    {
        // The camera backs off until the bounding sphere fits the 30° field of view. For radius 1:
        // 1 / sin 15° × 1.02 ≈ 3.94 units. The 0.2 floor keeps tiny bounds from putting the camera
        // almost inside the mesh.
        const float half = 15f * Mathf.Deg2Rad;
        var radius = Mathf.Max(0.2f, bounds.extents.magnitude);
        var distance = radius / Mathf.Sin(half) * 1.02f;

        var camGo = new GameObject("MR_PortraitCam") { hideFlags = HideFlags.HideAndDontSave };
        camGo.transform.SetParent(studio.transform, false);
        camGo.transform.position = bounds.center + dir * distance;
        camGo.transform.LookAt(bounds.center);

        var cam = camGo.AddComponent<Camera>();
        // A disabled camera never renders by itself; the only frame it draws is the explicit
        // Render call below.
        cam.enabled = false;
        cam.cullingMask = 1 << StudioLayer;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0, 0, 0, 0);
        cam.fieldOfView = 30;
        cam.nearClipPlane = 0.01f;
        // Reaches well past the far side of the bounding sphere.
        cam.farClipPlane = distance + radius * 4f;
        cam.allowHDR = false;
        cam.allowMSAA = true;

        // Key light from the front with a fill opposite and a warm rim behind - enough to read the form.
        AddLight(studio, Quaternion.LookRotation(-dir + Vector3.down * 0.4f + Vector3.right * 0.5f), new Color(1f, 0.95f, 0.88f), 1.25f);
        AddLight(studio, Quaternion.LookRotation(-dir + Vector3.left * 0.8f), new Color(0.55f, 0.65f, 1f), 0.6f);
        AddLight(studio, Quaternion.LookRotation(dir + Vector3.down * 0.3f), new Color(1f, 0.35f, 0.3f), 0.9f);

        // RenderSettings are scene-wide, so the originals are saved here and restored in the
        // finally block.
        var fog = RenderSettings.fog;
        var ambientMode = RenderSettings.ambientMode;
        var ambientLight = RenderSettings.ambientLight;
        var target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
        target.antiAliasing = 4;
        var previous = RenderTexture.active;
        try
        {
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.5f);

            cam.targetTexture = target;
            cam.Render();

            // ReadPixels copies from whatever RenderTexture is active, so the target must be made
            // active first.
            RenderTexture.active = target;
            // HideAndDontSave keeps the cached texture alive across scene loads.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            if (HasContent(tex)) return tex;
            // A blank render is dropped; its texture would otherwise outlive every scene.
            UnityEngine.Object.Destroy(tex);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(target);
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambientLight;
        }
    }

    private static void AddLight(GameObject studio, Quaternion rot, Color col, float intensity)
    {
        var go = new GameObject("MR_PortraitLight") { hideFlags = HideFlags.HideAndDontSave };
        go.transform.SetParent(studio.transform, false);
        go.transform.rotation = rot;
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = col;
        l.intensity = intensity;
        l.cullingMask = 1 << StudioLayer;
        l.shadows = LightShadows.None;
    }

    private static bool HasContent(Texture2D tex)
    {
        // Samples every 7th pixel and needs more than about 2% of the samples to be visible,
        // non-black pixels. At 256×256, that means more than 187 of 9363 samples.
        var px = tex.GetPixels32();
        var n = 0;
        for (var i = 0; i < px.Length; i += 7)
            if (px[i].a > 40 && px[i].r + px[i].g + px[i].b > 30) n++;
        return n > px.Length / 7 / 50;
    }
}
