/*
 * Temporarily shows spawned arena monsters through walls. Play waits a delay, then for the given
 * duration rescans monsters every 0.4 s and appends a tinted copy of an additive, always-on-top
 * material to each visible mesh renderer. Each frame it pulses the alpha of all appended copies.
 * _original and _added share renderer keys, so RestoreAll can put back each renderer's material
 * array and destroy the copies; this happens at the end of a run, before a new run and on destroy.
 */
using System.Collections;
using System.Collections.Generic;
using GladiatorArena.Game;
using UnityEngine;

namespace GladiatorArena.UI
{
    // Makes arena monsters visible through walls: tinted X-ray overlay on their renderers.
    internal sealed class ArenaXRay : MonoBehaviour
    {
        private static readonly Color Red = new Color(1f, 0.12f, 0.1f);
        /// <summary>
        /// Created on the first Play call. The Unity null check also recreates it after its object
        /// is destroyed, for example by a scene load, since the object is not marked to survive
        /// loads.
        /// </summary>
        private static ArenaXRay _instance;
        /// <summary>
        /// Built once by Template, shared across runs, and never destroyed here.
        /// </summary>
        private static Material _template;

        private readonly Dictionary<Renderer, Material[]> _original = new Dictionary<Renderer, Material[]>();
        private readonly Dictionary<Renderer, Material> _added = new Dictionary<Renderer, Material>();
        private Coroutine _run;

        /// <summary>
        /// Stopping the old coroutine and restoring first keeps a second Play call from stacking
        /// another overlay on renderers that already carry one.
        /// </summary>
        public static void Play(float delay = 1.5f, float duration = 5f)
        {
            if (_instance == null)
            {
                _instance = new GameObject("GladiatorXRay").AddComponent<ArenaXRay>();
            }
            if (_instance._run != null)
            {
                _instance.StopCoroutine(_instance._run);
            }
            _instance.RestoreAll();
            _instance._run = _instance.StartCoroutine(_instance.Run(delay, duration));
        }

        private IEnumerator Run(float delay, float duration)
        {
            yield return new WaitForSeconds(delay);

            var mat = Template();
            // Without the shader there is nothing to draw, so the run ends before the sound and
            // the message.
            if (mat == null)
            {
                Plugin.Log.LogWarning("Gladiator Arena: X-Ray shader not found");
                yield break;
            }

            GladiatorAudio.Instance?.TierUp();
            ArenaTwists.ShowLocal("MONSTERS REVEALED", Red);

            float start = Time.time;
            float nextScan = 0f;
            while (Time.time - start < duration)
            {
                float t = Time.time - start;
                // Rescanning catches monsters that spawn or enable renderers after the reveal
                // began. The first check runs at once because nextScan starts at 0.
                if (Time.time >= nextScan)
                {
                    nextScan = Time.time + 0.4f;
                    Scan();
                }
                // fade in fast, pulse while visible, fade out at the end
                float fade = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((duration - t) / 1.5f);
                // With duration 5, fade is 0.4 at t = 0.1, 1 from t = 0.25 to 3.5, and 0.5 at t =
                // 4.25. Pulse swings between 0.35 and 0.65, so the peak alpha is 0.65.
                float pulse = 0.5f + 0.15f * Mathf.Sin(t * 9f);
                float alpha = fade * pulse;
                foreach (var kv in _added)
                {
                    // A copy destroyed elsewhere compares equal to null and is skipped.
                    if (kv.Value == null) continue;
                    var c = kv.Value.color; c.a = alpha; kv.Value.color = c;
                }
                yield return null;
            }
            RestoreAll();
            _run = null;
        }

        private void Scan()
        {
            var enemies = FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            for (int i = 0; i < enemies.Length; i++)
            {
                var enemy = enemies[i];
                if (!ArenaEnemyPatcher.IsSpawned(enemy)) continue;
                Color tint = TintOf(enemy);
                var renderers = enemy.GetComponentsInChildren<Renderer>(false);
                for (int r = 0; r < renderers.Length; r++)
                {
                    var renderer = renderers[r];
                    // Renderers that already carry a copy are skipped, so repeated scans add at
                    // most one copy per renderer.
                    if (renderer == null || _added.ContainsKey(renderer)) continue;
                    if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    if (!renderer.enabled) continue;

                    var original = renderer.sharedMaterials;
                    // The copy starts fully transparent, and the frame loop sets its alpha from
                    // the current fade and pulse.
                    var mat = new Material(_template) { color = new Color(tint.r, tint.g, tint.b, 0f) };
                    var materials = new Material[original.Length + 1];
                    // The copy goes into an extra slot after the original materials. Unity draws
                    // surplus materials again over the last submesh, so the mesh keeps its look
                    // and gets the tint on top.
                    original.CopyTo(materials, 0);
                    materials[original.Length] = mat;
                    _original[renderer] = original;
                    _added[renderer] = mat;
                    renderer.sharedMaterials = materials;
                }
            }
        }

        // the colour of the monster's glow light, red if it has none
        private static Color TintOf(EnemyParent p)
        {
            var center = ArenaEnemyPatcher.Center(p);
            var glow = center != null ? center.Find("GladiatorGlow") : null;
            var light = glow != null ? glow.GetComponent<Light>() : null;
            return light != null ? light.color : Red;
        }

        private void RestoreAll()
        {
            foreach (var kv in _original)
            {
                // Renderers destroyed in the meantime are skipped. Only the per-renderer copies
                // are destroyed below; the shared template stays.
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            }
            foreach (var mat in _added.Values)
            {
                if (mat != null) Destroy(mat);
            }
            _original.Clear();
            _added.Clear();
        }

        private void OnDestroy()
        {
            RestoreAll();
        }

        private static Material Template()
        {
            if (_template != null) return _template;
            // Returns null when the shader is absent, which Run treats as "no X-ray".
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            _template = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 4000 };
            _template.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // SrcAlpha/One blending adds the tint over whatever is behind it. Culling off shows
            // both faces, and with no depth writes and ZTest Always the tint draws over walls.
            // Render queue 4000 makes it draw after ordinary geometry.
            _template.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _template.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _template.SetInt("_ZWrite", 0);
            _template.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            return _template;
        }
    }
}
