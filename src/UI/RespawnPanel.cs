/*
 * Builds and drives a fixed-width notice card that lists missing monsters and tracks how many
 * players are ready to respawn them. Build lays the card out top-down once and leaves it
 * invisible; Enter slides and fades it in, Set refreshes its text and ready dots, and Exit slides
 * it away and hands control back through a callback. Pulse animates the edge while waiting, and
 * stops once Exit has turned the top bar green. When no animation engine exists, Enter just shows
 * the card and Exit calls its callback at once.
 */
using System;
using System.Collections.Generic;
using GladiatorArena.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI;

/// Mid-level respawn notice. Slides/fades in on appear, and announces a respawn of the remaining enemies
/// by flashing and sliding away. Ready state updates live as players press the respawn key.
internal sealed class RespawnPanel
{
    public RectTransform Root;
    /// <summary>
    /// The root keeps its place in the layout while this child is moved for the slide-in and
    /// slide-out.
    /// </summary>
    private RectTransform _body;     // inner frame that slides/fades
    private CanvasGroup _group;
    private Image _edge;
    private Image _top;
    private TextMeshProUGUI _lines;
    private TextMeshProUGUI _hint;
    private TextMeshProUGUI _ready;
    private RectTransform _pipRow;
    private readonly List<Image> _pips = new();

    public const float Width = 318f;
    private const float Pad = 14f;
    private const float LineH = 20f;
    public float Height { get; private set; }

    /// <summary>
    /// -1 means nothing shown yet: the first Set always builds the dots and never plays the
    /// new-ready pop.
    /// </summary>
    private int _shownReady = -1;
    private int _shownTotal = -1;

    public static RespawnPanel Build(Transform parent, int lineCount)
    {
        var p = new RespawnPanel();
        // The height is the sum of the stacked rows plus padding; with 3 lines it is 40 + 60 + 8 +
        // 22 + 30 + 14 = 174.
        p.Height = 40f + Mathf.Max(1, lineCount) * LineH + 8f + 22f + 30f + Pad;
        p.Root = UiKit.MakeRect("RespawnPanel", parent);
        p.Root.sizeDelta = new Vector2(Width, p.Height);
        p._group = p.Root.gameObject.AddComponent<CanvasGroup>();
        // Starts fully transparent, so the card stays hidden until Enter runs.
        p._group.alpha = 0f;

        p._body = UiKit.MakeRect("Body", p.Root);
        UiKit.Stretch(p._body, 0f);

        // Glass + scanlines + blood edge - same card language as the tutorial.
        UiKit.Stretch(UiKit.MakeImage(p._body, "Bg", UiKit.Panel, GladiatorColors.Panel).rectTransform, 0f);
        var scan = UiKit.MakeRaw(p._body, "Scan", UiKit.Scanlines, new Color(1f, 1f, 1f, 0.5f));
        UiKit.Stretch(scan.rectTransform, 2f);
        // The UV rect is larger than one unit, so the scanline texture repeats across the card.
        scan.uvRect = new Rect(0f, 0f, Width / 2f, p.Height / 3f);
        p._edge = UiKit.MakeImage(p._body, "Edge", UiKit.PanelOutline, GladiatorColors.Blood);
        UiKit.Stretch(p._edge.rectTransform, 0f);
        p._top = UiKit.MakeImage(p._body, "Top", UiKit.White, GladiatorColors.Blood, false);
        UiKit.Place(p._top.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, 0f), new Vector2(Width - 32f, 3f));

        // Rows are placed from the top-left corner, moving y down by each row's height; the title
        // sits 14 below the top edge.
        float y = -14f;
        UiKit.Place(UiKit.MakeText(p._body, "Title", "MONSTER MISSING / STUCK?", 19f, GladiatorColors.Blood,
            TextAlignmentOptions.Left, FontStyles.Bold).rectTransform,
            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(Width - Pad * 2f, 24f));
        y -= 26f;

        p._lines = UiKit.MakeText(p._body, "Lines", "", 15f, GladiatorColors.Text, TextAlignmentOptions.TopLeft);
        p._lines.lineSpacing = 4f;
        UiKit.Place(p._lines.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y),
            new Vector2(Width - Pad * 2f, Mathf.Max(1, lineCount) * LineH));
        // The hint row sits 8 below the list, which always reserves room for at least one line
        // even when empty.
        y -= Mathf.Max(1, lineCount) * LineH + 8f;

        p._hint = UiKit.MakeText(p._body, "Hint", "", 15f, GladiatorColors.TextDim, TextAlignmentOptions.Left);
        UiKit.Place(p._hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(Width - Pad * 2f, LineH));
        y -= 22f;

        p._ready = UiKit.MakeText(p._body, "Ready", "", 16f, GladiatorColors.Text, TextAlignmentOptions.Left, FontStyles.Bold);
        UiKit.Place(p._ready.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, y - 4f), new Vector2(190f, 22f));

        // Pip dots show ready count at a glance without reading numbers.
        p._pipRow = UiKit.MakeRect("Pips", p._body);
        // The dot row is anchored to the top-right, beside the ready text on the same row.
        UiKit.Place(p._pipRow, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-Pad, y - 7f), new Vector2(100f, 16f));

        return p;
    }

    public void Enter()
    {
        var anim = GladiatorAnimationEngine.Instance;
        if (anim == null) { _group.alpha = 1f; return; }
        // Slides in from the right like a caption dropping onto the frame.
        _body.anchoredPosition = new Vector2(Width + 40f, 0f);
        anim.Tween(_body, "enter", 0.55f, GladiatorAnimationEngine.EaseOutBack,
            t => _body.anchoredPosition = new Vector2((1f - t) * (Width + 40f), 0f));
        anim.Fade(_group, 1f, 0.3f, channel: "fade");
        GladiatorAudio.Instance?.Impact();
    }

    /// Announce and retire. respawned=true flashes green before sliding away.
    public void Exit(bool respawned, Action done)
    {
        var anim = GladiatorAnimationEngine.Instance;
        if (anim == null) { done?.Invoke(); return; }
        var delay = 0f;
        if (respawned)
        {
            anim.FlashColor(_edge, Color.white, GladiatorColors.Green, 0.5f);
            _top.color = GladiatorColors.Green;
            _ready.text = $"<color=#3DFF7A>Respawning…</color>";
            GladiatorAudio.Instance?.Cleared();
            delay = 0.9f; // hold the announcement on screen before running away
        }
        anim.Tween(_body, "enter", 0.4f, GladiatorAnimationEngine.EaseInCubic,
            t => _body.anchoredPosition = new Vector2(t * (Width + 40f), 0f), null, delay);
        // The fade starts 0.05 after the slide and is given the callback, so done follows the
        // retreat rather than coming before it.
        anim.Fade(_group, 0f, 0.35f, GladiatorAnimationEngine.EaseInCubic, done, delay + 0.05f, "fadeout");
    }

    public void Set(List<string> lines, string key, int ready, int total, bool localReady)
    {
        // An empty list still shows a fallback message rather than an empty box.
        _lines.text = lines.Count > 0 ? string.Join("\n", lines) : "Missing: monsters not found";
        _hint.text = localReady
            ? "<color=#3DFF7A>You are ready.</color> Waiting for the others"
            : $"Press <color=#FFC83D>[{key}]</color> to respawn remaining enemies";
        _ready.text = $"Ready: {ready} / {total} Players <color=#9A9690>[{key}]</color>";

        // The dots are rebuilt only when the player count changes, not on every refresh.
        if (total != _shownTotal) BuildPips(total);
        for (var i = 0; i < _pips.Count; i++)
            _pips[i].color = i < ready ? GladiatorColors.Green : new Color(1f, 1f, 1f, 0.12f);

        // Dot pops when someone new becomes ready; the header flickers.
        if (ready > _shownReady && _shownReady >= 0 && ready <= _pips.Count && ready > 0)
        {
            GladiatorAnimationEngine.Instance?.PunchScale(_pips[ready - 1].rectTransform, 1.6f, 0.3f);
            GladiatorAnimationEngine.Instance?.PunchScale(_ready.rectTransform, 1.1f, 0.2f);
            GladiatorAudio.Instance?.Tick(1f, true);
        }
        _shownReady = ready;
    }

    private void BuildPips(int total)
    {
        // Old dots are destroyed and the list cleared before new ones are made, so Set only sees
        // the current set.
        for (var i = _pips.Count - 1; i >= 0; i--) if (_pips[i] != null) UnityEngine.Object.Destroy(_pips[i].gameObject);
        _pips.Clear();
        _shownTotal = total;
        const int Dot = 14, Gap = 6;
        // The count is clamped to 1..8: zero players still shows one dot, and twelve show eight.
        var n = Mathf.Clamp(total, 1, 8);
        for (var i = 0; i < n; i++)
        {
            var dot = UiKit.MakeImage(_pipRow, "Pip" + i, UiKit.Circle, new Color(1f, 1f, 1f, 0.12f), false);
            // Dots grow leftward from the right edge, 20 apart. With n = 4, dot 0 sits at x = -68
            // and dot 3 at x = -8.
            UiKit.Place(dot.rectTransform, new Vector2(1f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-8f - (n - 1 - i) * (Dot + Gap), 0f), new Vector2(Dot, Dot));
            _pips.Add(dot);
        }
    }

    /// Gentle blood pulse on the frame edge while waiting, so the panel never feels frozen.
    public void Pulse()
    {
        if (_edge == null || _top.color == GladiatorColors.Green) return;
        // Alpha swings between 0.1 and 1.0, about one cycle every 1.26 seconds, from unscaled
        // time, so the pulse keeps going even when time is paused.
        var a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
        _edge.color = GladiatorColors.A(GladiatorColors.Blood, a);
    }
}
