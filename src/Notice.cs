using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.UI;

namespace RankAndFile;

/// <summary>
/// Short on-screen status notices that hold for a moment and then fade.
/// </summary>
internal static class Notice
{
    /// <summary>Amber status colour.</summary>
    private static readonly Color Amber = new Color(1f, 0.78f, 0.36f, 1f);
    private const float HoldSeconds = 3.5f;
    private const float FadeSeconds = 0.8f;
    private const float RepeatSeconds = 3f;

    /// <summary>Notices currently on screen, oldest (lowest slot) first.</summary>
    private static readonly List<Label> Live = new();

    /// <summary>When each text was last put on screen, so one occurrence does not repeat.</summary>
    private static readonly Dictionary<string, double> LastShown = new();

    private static bool _off;

    /// <summary>Say something and let it fade. Never throws: if the notice cannot be drawn,
    /// notices stop for the rest of the session.</summary>
    internal static void Show(string text)
    {
        // Empty or whitespace text returns here. This also keeps text[0] and text[1..] below in
        // range.
        if (_off || string.IsNullOrWhiteSpace(text)) return;
        try
        {
            var root = GameUI.Instance;
            if (root is null || !GodotObject.IsInstanceValid(root)) return;

            // Sentence case, once for every caller.
            text = char.ToUpperInvariant(text[0]) + text[1..];

            double now = Time.GetTicksMsec() / 1000.0;
            // The same text within 3 seconds is dropped. The key is the capitalised text, so
            // inputs differing only in the first letter count as one.
            if (LastShown.TryGetValue(text, out var prev) && now - prev < RepeatSeconds) return;
            LastShown[text] = now;
            // Past 64 entries the whole map is cleared, so a repeat may then slip through once.
            if (LastShown.Count > 64) LastShown.Clear();

            // Freed or queued labels are pruned so their slots open up again.
            Live.RemoveAll(l => !GodotObject.IsInstanceValid(l) || l.IsQueuedForDeletion());
            var taken = new HashSet<int>(Live.Select(l => (int)l.GetMeta("slot", 0)));
            // The lowest free slot is taken. With slots 0 and 2 live, the new notice goes to 1.
            int slot = 0;
            while (taken.Contains(slot)) slot++;

            var label = new Label
            {
                Text = text,
                Name = "RankAndFileNotice",
                MouseFilter = Control.MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            label.AddThemeFontSizeOverride("font_size", 20);
            label.AddThemeColorOverride("font_color", Amber);
            label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 1f));
            label.AddThemeConstantOverride("outline_size", 6);
            label.SetMeta("slot", slot);

            root.AddChild(label);
            label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom, Control.LayoutPresetMode.KeepSize);
            // Slot 0 sits 200 px above the bottom centre, and each slot adds 30 px. Slot 2 is at
            // 260.
            label.Position += new Vector2(0f, -200f - 30f * slot);
            Live.Add(label);

            // The label holds for 3.5 s, fades over 0.8 s, and is freed by the tween, so it lives
            // 4.3 s in all.
            var tween = label.CreateTween();
            tween.TweenInterval(HoldSeconds);
            tween.TweenProperty(label, "modulate:a", 0.0f, FadeSeconds);
            tween.TweenCallback(Callable.From(label.QueueFree));
        }
        catch (Exception ex)
        {
            // Any exception turns notices off for the rest of the session. Later calls return at
            // the first check.
            _off = true;
            Log.Warn($"[notice] on-screen notices are off (the game carries on): {ex.Message}");
        }
    }
}
