using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    // ───────────────────────── animation engine ─────────────────────────

    // One engine drives every element: a set of normalized easing curves, a parameterized Tween
    // coroutine, and a small library of composed animations (punch, shake, smooth fill, fades).
    internal sealed class GladiatorAnimationEngine : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it is null until then and the last engine to wake wins; callers
        /// null-check it.
        /// </summary>
        public static GladiatorAnimationEngine Instance { get; private set; }

        // at most one tween per (object, channel) so concurrent sequences don't fight
        private readonly Dictionary<(int, string), Coroutine> _running = new Dictionary<(int, string), Coroutine>();
        // rest position of each rect while a shake on it runs, so a repeated shake returns there
        private readonly Dictionary<int, Vector2> _shakeRest = new Dictionary<int, Vector2>();

        void Awake() => Instance = this;

        // ── easing curves: normalized t∈[0,1] → shaped t∈[0,1] ──

        public static float Linear(float t) => t;
        public static float SmoothStep(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        public static float EaseOutCubic(float t) { t = Mathf.Clamp01(t); var u = 1f - t; return 1f - u * u * u; }
        public static float EaseOutQuart(float t) { t = Mathf.Clamp01(t); var u = 1f - t; return 1f - u * u * u * u; }
        public static float EaseInCubic(float t) { t = Mathf.Clamp01(t); return t * t * t; }
        public static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t); var u = t - 1f;
            const float s = 1.70158f;
            // Dips past 1 before settling.
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }
        public static float EaseOutElastic(float t)
        {
            t = Mathf.Clamp01(t);
            // The endpoints are returned exactly because the formula is not exactly 1 at t = 1.
            if (t <= 0f || t >= 1f) return t;
            return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }

        /// <summary>
        /// Drives apply(ease(t/duration)) over `duration` unscaled seconds, then fires done.
        /// Cancels any in-flight tween on the same (target, channel).
        /// </summary>
        public Coroutine Tween(UnityEngine.Object target, string channel, float duration,
                               Func<float, float> ease, Action<float> apply, Action done = null, float delay = 0f)
        {
            // A null target maps to id 0, so all null-target tweens on a channel share one slot.
            var key = (target != null ? target.GetInstanceID() : 0, channel);
            // The stopped tween never reaches its final value and its done callback never fires.
            if (_running.TryGetValue(key, out var prev) && prev != null) StopCoroutine(prev);
            var c = StartCoroutine(Run(key, target, duration, ease, apply, done, delay));
            _running[key] = c;
            return c;
        }

        private IEnumerator Run(ValueTuple<int, string> key, UnityEngine.Object target, float duration,
                                Func<float, float> ease, Action<float> apply, Action done, float delay)
        {
            if (delay > 0f)
            {
                var w = 0f;
                while (w < delay) { w += Time.unscaledDeltaTime; yield return null; }
            }
            var t = 0f;
            while (t < duration)
            {
                // A destroyed target ends the tween without calling done.
                if (target == null) { _running.Remove(key); yield break; }
                apply(ease(t / duration));
                // Advanced after apply, so the first frame always applies ease(0).
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // The loop can stop short of or past duration, so the end value is applied exactly.
            if (target != null) apply(ease(1f));
            // Removed before done, so done can start a new tween on the same key without that one
            // being dropped.
            _running.Remove(key);
            done?.Invoke();
        }

        // ── composed animations ──

        /// <summary>Pop up then settle back.</summary>
        public void PunchScale(RectTransform rt, float peak = 1.18f, float duration = 0.25f)
        {
            // Peaks at 35% of the duration and always ends at scale 1, whatever the scale was
            // before.
            Tween(rt, "punch", duration, Linear, t =>
            {
                // up over first 35%, then back down with smoothstep
                var s = t < 0.35f
                    ? 1f + (peak - 1f) * EaseOutCubic(t / 0.35f)
                    : 1f + (peak - 1f) * (1f - SmoothStep((t - 0.35f) / 0.65f));
                rt.localScale = new Vector3(s, s, 1f);
            });
        }

        /// <summary>Jitter an RT around its resting position with a damping envelope.</summary>
        public void ShakeRect(RectTransform rt, float strength = 14f, float duration = 0.3f)
        {
            // The rest position is read when no shake runs on rt, since a running one has moved
            // it; done puts it back.
            var id = rt.GetInstanceID();
            if (!_running.ContainsKey((id, "shake"))) _shakeRest[id] = rt.anchoredPosition;
            var basePos = _shakeRest[id];
            Tween(rt, "shake", duration, Linear, t =>
            {
                // Amplitude decays quadratically, e.g. 25% of strength at the halfway point.
                var a = strength * (1f - t) * (1f - t);
                rt.anchoredPosition = basePos + new Vector2(
                    UnityEngine.Random.Range(-a, a), UnityEngine.Random.Range(-a, a));
            }, () => { rt.anchoredPosition = basePos; _shakeRest.Remove(id); });
        }

        /// <summary>Animate Image.fillAmount.</summary>
        public void SmoothFill(Image img, float target, float duration = 0.45f)
        {
            var from = img.fillAmount;
            Tween(img, "fill", duration, SmoothStep, t => img.fillAmount = Mathf.Lerp(from, target, t));
        }

        /// <summary>Fade a CanvasGroup to `to`.</summary>
        public void Fade(CanvasGroup g, float to, float duration, Func<float, float> ease = null,
                         Action done = null, float delay = 0f, string channel = "fade")
        {
            ease = ease ?? SmoothStep;
            // Start alpha is read on the first frame after any delay, not when Fade is called.
            var from = float.NaN;
            Tween(g, channel, duration, ease, t =>
            {
                if (float.IsNaN(from)) from = g.alpha;
                g.alpha = Mathf.Lerp(from, to, t);
            }, done, delay);
        }

        /// <summary>Flash a color then settle at `normal`.</summary>
        public void FlashColor(Graphic g, Color flash, Color normal, float duration = 0.45f)
        {
            // Starts at the flash colour and eases to normal, leaving normal as the final colour.
            Tween(g, "flash", duration, EaseOutCubic, t => g.color = Color.Lerp(flash, normal, t));
        }
    }
}
