/*
 * Shows a number between min and max that rolls like a slot reel and stops on a chosen value.
 * Build creates the text, Configure sets a path from a base index to a final index, and Tick,
 * called each frame with a time, eases along that path, updates the text and plays a tick sound
 * when the number changes. LockFlash then flashes and punches the number; with fromCurrent the
 * next roll starts from the last final index.
 */
using GladiatorArena.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    // ───────────────────────── slot-machine count roller ─────────────────────────

    internal sealed class CountRoller
    {
        public RectTransform Root;
        private TextMeshProUGUI _num;
        private int _min, _n;
        private float _final, _base, _lastTickTime;
        private float _start, _duration;
        private int _shown = int.MinValue;
        public bool Locked { get; private set; }

        public static CountRoller Build(Transform parent, int min, int max)
        {
            // At least one slot, so the modulo in Tick never divides by zero.
            var r = new CountRoller { _min = min, _n = Mathf.Max(1, max - min + 1) };
            r.Root = UiKit.MakeRect("Count", parent);
            r.Root.sizeDelta = new Vector2(220, 110);
            r._num = UiKit.MakeText(r.Root, "Num", "?", 60f, GladiatorColors.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Place(r._num.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 0), new Vector2(220, 72));
            return r;
        }

        public void Configure(int resultIndex, float jitter, int extraTurns, float start, float duration, bool fromCurrent = false)
        {
            _base = fromCurrent ? _final : 0f;
            // Example: _n=5, base 0, extraTurns 2, resultIndex 3 gives final 13, and 13 % 5 = 3
            // shows min+3.
            _final = _base + extraTurns * _n + Mathf.Repeat(resultIndex - _base, _n);
            _start = start;
            _duration = duration;
            Locked = false;
            if (fromCurrent) _num.color = GladiatorColors.Text; // re-arm the roller for the next boost
        }

        public bool Tick(float t)
        {
            // Before the start time the initial "?" stays until a number has been shown.
            if (t < _start && _shown == int.MinValue) return false;
            var u = Mathf.Clamp01((t - _start) / _duration);
            var eased = GladiatorAnimationEngine.EaseOutQuart(u);
            var idxFrac = _base + (_final - _base) * eased;
            var idx = Mathf.RoundToInt(idxFrac) % _n;

            var n = _min + idx;
            if (n != _shown)
            {
                _shown = n;
                _num.text = n.ToString();
                // Ticks sound only while rolling, at most once per 0.03 seconds.
                if (u > 0f && u < 1f && Time.unscaledTime - _lastTickTime > 0.03f)
                {
                    _lastTickTime = Time.unscaledTime;
                    GladiatorAudio.Instance?.Tick(u, true);
                }
            }

            // Returns true only on the first frame past the end.
            if (!Locked && u >= 1f)
            {
                Locked = true;
                return true;
            }
            return false;
        }

        public void LockFlash(Color color)
        {
            var e = GladiatorAnimationEngine.Instance;
            if (e == null) { _num.color = color; return; }
            e.FlashColor(_num, Color.white, color, .6f);
            e.PunchScale(_num.rectTransform, 1.4f, .35f);
        }
    }
}
