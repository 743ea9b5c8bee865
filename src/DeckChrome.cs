/*
 * Styling helpers for the command deck, built on MilStyle: flat style boxes for the shell, body
 * and rank chip, plus font, colour and size settings for labels, the meter, rules and buttons.
 * Each helper ignores a null control, and the label helpers load fonts before applying them.
 */
using System;
using Godot;
using Ascent.Engine;
using Ascent.UI;

namespace RankAndFile
{
    internal static class DeckChrome
    {
        const string TypeTitle = "LabelMedium";
        const string TypeSmall = "LabelSmall";

        internal static Color Accent => MilStyle.Accent;
        internal static Color Hairline => MilStyle.TrackEdge;

        internal static StyleBoxFlat Shell()
        {
            return MilStyle.Flat(new Color(0.020f, 0.022f, 0.025f, 0.96f), new Color(0f, 0f, 0f, 0.9f), 1);
        }

        internal static StyleBoxFlat Body()
        {
            return MilStyle.Flat(new Color(0.035f, 0.040f, 0.045f, 0.97f), MilStyle.Steel, 1);
        }

        internal static StyleBoxFlat Chip()
        {
            // The fill is fully transparent, so only the accent outline shows; the content margins
            // keep the rank text off that outline.
            StyleBoxFlat box = MilStyle.Flat(new Color(0f, 0f, 0f, 0f), MilStyle.Accent, 1);
            box.ContentMarginLeft = 6f;
            box.ContentMarginRight = 6f;
            box.ContentMarginTop = 1f;
            box.ContentMarginBottom = 1f;
            return box;
        }

        /// <summary>
        /// Makes a ColorRect a 1-px horizontal rule.
        /// </summary>
        internal static void Rule(ColorRect r) { if (r != null) r.CustomMinimumSize = new Vector2(0f, 1f); }

        internal static Label Title(Label l)
        {
            if (l == null) return null;
            MilStyle.LoadFonts();
            return MilStyle.Font(l, MilStyle.TextBold, 24, MilStyle.Ink);
        }

        internal static Label Eyebrow(Label l)
        {
            if (l == null) return null;
            MilStyle.LoadFonts();
            // Upper-cases only the text present at call time; the typeface falls back to TextBold
            // when CapsFont is null.
            if (l.Text != null) l.Text = l.Text.ToUpperInvariant();
            return MilStyle.Font(l, MilStyle.CapsFont ?? MilStyle.TextBold, 12, MilStyle.Dim);
        }

        internal static Label Muted(Label l)
        {
            if (l == null) return null;
            MilStyle.LoadFonts();
            return MilStyle.Font(l, MilStyle.Text, 14, MilStyle.Dim);
        }

        internal static void Meter(ProgressBar bar)
        {
            if (bar == null) return;
            MilStyle.Bar(bar, new Color(0.40f, 0.44f, 0.46f, 1f));
            bar.CustomMinimumSize = new Vector2(150f, 20f);
        }

        internal static void Button(Button b, bool primary)
        {
            if (b == null) return;
            MilStyle.Button(b, true);
            // Primary buttons also get the accent colour on their text.
            if (primary) b.AddThemeColorOverride("font_color", MilStyle.Accent);
        }
    }
}
