using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.UI;
using Ascent.Maps;
using Ascent.Worlds;

namespace RankAndFile
{
    // A squad's standard: a small label over its leader, naming the squad on the map.
    //  - It never draws into the world. It is a canvas layer of small labels.
    //  - A flag is only for looking at, so it never takes the cursor: a click stays an order.
    //  - A flag whose point is behind the camera is hidden.
    internal static class StandardFlags
    {
        // What to show and where, one entry per squad: the leader's position and the
        // standard's text.
        internal static Func<List<(Vector3 At, string Text)>> Labels;

        /// <summary>
        /// Each label is keyed by its leader's X and Z rounded to one decimal. Two leaders whose
        /// rounded positions match share one label. A leader who moves far enough to change the
        /// rounding gets a fresh label, and his old one is freed at the end of that frame.
        /// </summary>
        private static CanvasLayer _canvas;
        private static bool _hooked;
        private static readonly Dictionary<string, Label> _shown = new Dictionary<string, Label>(StringComparer.Ordinal);
        private const float Lift = 2.3f;
        /// <summary>
        /// Starts at 1, above the 0.5 threshold, so the first frame reads the labels at once
        /// instead of waiting half a second.
        /// </summary>
        private static double _sinceRefresh = 1;
        private static List<(Vector3 At, string Text)> _cache = new List<(Vector3, string)>();

        internal static void Hook()
        {
            // Hooking is done once. If the main loop is not yet a SceneTree, nothing is set and a
            // later call can try again.
            if (_hooked) return;
            if (!(Engine.GetMainLoop() is SceneTree tree)) return;
            tree.ProcessFrame += Frame;
            _hooked = true;
        }

        private static void Frame()
        {
            try
            {
                Node host = GameUI.Instance;
                Camera3D cam = CameraManager.Main;
                // With no UI, camera or map there is nothing to draw over, so any labels left from
                // a previous map are freed.
                if (host == null || cam == null || World.Active?.ActiveMap == null) { Clear(); return; }

                // The list of labels is not read every frame: a squad's name changes
                // rarely, and walking the living men is not cheap. Two reads a second.
                _sinceRefresh += 1.0 / Math.Max(1, Engine.GetFramesPerSecond());
                // Math.Max(1, ...) keeps the step finite when the frame rate reads 0. At 60 fps
                // each frame adds 1/60, so the labels are re-read about every 30 frames.
                if (_sinceRefresh >= 0.5)
                {
                    _sinceRefresh = 0;
                    // An unset or null-returning source counts as no squads, and the check below
                    // then clears every label.
                    _cache = Labels?.Invoke() ?? new List<(Vector3, string)>();
                }
                if (_cache.Count == 0) { Clear(); return; }

                // The canvas goes when its host is freed, and every label under it goes too. The
                // map is emptied so that no dead label is reused.
                if (_canvas == null || !GodotObject.IsInstanceValid(_canvas))
                {
                    _shown.Clear();
                    // Layer -1 sits below canvas layers at Godot's default layer of 1.
                    _canvas = new CanvasLayer { Layer = -1, Name = "RankAndFileStandardFlags" };
                    host.AddChild(_canvas);
                }

                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var (at, text) in _cache)
                {
                    // For example, a leader at X 12.34 and Z 5.06 gets the key "12.3,5.1". Height
                    // is not part of the key.
                    string key = at.X.ToString("0.0") + "," + at.Z.ToString("0.0");
                    seen.Add(key);

                    if (!_shown.TryGetValue(key, out Label lab) || !GodotObject.IsInstanceValid(lab))
                    {
                        lab = MilStyle.Caps(text, MilStyle.Ink, 13);
                        lab.MouseFilter = Control.MouseFilterEnum.Ignore;
                        // A thin rule in the accent colour around a dark plate.
                        lab.AddThemeStyleboxOverride("normal",
                            MilStyle.Flat(new Color(0.03f, 0.035f, 0.04f, 0.82f), MilStyle.Accent, 1));
                        _canvas.AddChild(lab);
                        _shown[key] = lab;
                    }
                    // The text is written only when it differs, so an unchanged label does not
                    // re-lay itself out every frame.
                    if (lab.Text != text.ToUpperInvariant()) lab.Text = text.ToUpperInvariant();

                    Vector3 over = at + new Vector3(0, Lift, 0);
                    bool behind = cam.IsPositionBehind(over);
                    lab.Visible = !behind;
                    // A hidden label keeps its key in the seen set, so it is hidden rather than
                    // freed and comes back when the camera turns.
                    if (behind) continue;
                    // For example, a label 80 by 20 whose point lands at (400, 300) is placed at
                    // (360, 280): centred, with its bottom edge on the point.
                    Vector2 screen = cam.UnprojectPosition(over);

                    // Centred on the leader and sat above his head. The size is read rather
                    // than assumed: the label sizes itself to its text.
                    lab.Position = screen - new Vector2(lab.Size.X / 2f, lab.Size.Y);
                }

                // The stale keys are copied to a list first, because removing from the dictionary
                // while enumerating its keys throws.
                foreach (string k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_shown.Keys, x => !seen.Contains(x))))
                {
                    if (GodotObject.IsInstanceValid(_shown[k])) _shown[k].QueueFree();
                    _shown.Remove(k);
                }
            }
            catch (Exception e)
            {
                Log.Warn("[standards] flag overlay: " + e.Message);
                // After any failure every label is dropped. The next frame that succeeds builds
                // them again from the cached list.
                Clear();
            }
        }

        private static void Clear()
        {
            // Only the labels are freed here. The canvas stays and is reused.
            if (_shown.Count == 0) return;
            foreach (Label lab in _shown.Values)
                if (GodotObject.IsInstanceValid(lab)) lab.QueueFree();
            _shown.Clear();
        }
    }

    // How big a squad may grow under one leader, by the leader's rank. A squad with
    // nobody fit to lead it gets the floor.
    public static class SquadLimits
    {
        /// <summary>
        /// The floor, and also the Corporal's limit.
        /// </summary>
        public const int Leaderless = 4;

        public static int MaxFor(Rank leader)
        {
            switch (leader)
            {
                case Rank.Corporal:      return 4;
                case Rank.Sergeant:      return 8;
                case Rank.StaffSergeant: return 8;
                case Rank.Lieutenant:    return 10;
                case Rank.Captain:       return 12;
                case Rank.Commander:      return 16;
                default:                 return Leaderless;
            }
        }
    }

    // How many of each rank a settlement may hold, by its colonist count.
    //
    // The lower tier (CPL / SGT / SSG) is capped by colonists per NCO, or not at all
    // when LowerTierUncapped is set. The officer tiers are shut until their research is
    // done (while CaptainResearchGated holds), then scale with the colonist count.
    public sealed class RankRuleset
    {

        /// <summary>
        /// Lieutenants are gated by the same CaptainResearchGated switch as captains. Once open,
        /// any positive colonist count yields at least one. For example, 3 colonists at 4 per
        /// lieutenant gives 1.
        /// </summary>
        public int MaxLieutenants(int colonists, bool researchDone)
        {
            if (CaptainResearchGated && !researchDone) return 0;
            if (colonists <= 0 || ColonistsPerLieutenant <= 0) return 0;
            return Math.Max(1, colonists / ColonistsPerLieutenant);
        }

        public int MaxCaptains(int colonists, bool captainResearchDone)
        {
            if (CaptainResearchGated && !captainResearchDone) return 0;
            if (colonists <= 0 || ColonistsPerCaptain <= 0) return 0;
            // Captains have no floor of one. For example, 7 colonists at 8 per captain gives 0,
            // and 16 gives 2.
            return colonists / ColonistsPerCaptain;
        }

        public int MaxLowerTier(int colonists)
        {
            // int.MaxValue stands for "no cap". Callers comparing a count against it never hit the
            // limit.
            if (LowerTierUncapped) return int.MaxValue;
            if (colonists <= 0 || ColonistsPerNCO <= 0) return 0;
            // For example, 10 colonists at 3 per NCO gives 3. Between 1 and 2 colonists it still
            // gives 1.
            return Math.Max(1, colonists / ColonistsPerNCO);
        }

        public int ColonistsPerCaptain = 8;

        public bool CaptainResearchGated = true;
        public int ColonistsPerNCO = 3;
        public int ColonistsPerLieutenant = 4;

        public int StaffSergeantMinLevel = 3;

        public bool LowerTierUncapped = false;

    }

    // Insignia, drawn as polygons on a Size by Size square: chevrons for the NCO tiers,
    // bars for the lieutenant and captain, a star in a wreath for the commander.
    public static class Insignia
    {
        public const double Size = 36;

        /// <summary>
        /// T is the thickness of a chevron stroke, and Gap the space between stacked chevrons.
        /// </summary>
        private const double T = 3.6;
        private const double Gap = 2.6;

        public static List<(double X, double Y)[]> For(Rank r)
        {
            switch (r)
            {
                case Rank.Corporal:      return Chevrons(2, false);
                case Rank.Sergeant:      return Chevrons(3, false);
                case Rank.StaffSergeant: return Chevrons(3, true);
                case Rank.Lieutenant:      return Bars(1);
                case Rank.Captain:         return Bars(2);
                case Rank.Commander:       return StarInWreath();
                default: return new List<(double, double)[]>();
            }
        }

        // A Private draws no mark. A Private First Class wears one chevron; a Lance
        // Corporal wears that chevron with a rocker under it.
        public static List<(double X, double Y)[]> For(EnlistedGrade g)
        {
            switch (g)
            {
                case EnlistedGrade.PrivateFirstClass: return Chevrons(1, false);
                case EnlistedGrade.LanceCorporal:     return Chevrons(1, true);
                default: return new List<(double, double)[]>();
            }
        }

        // Chevrons point up, stacked from the top; a rocker is an arc under them.
        private static List<(double X, double Y)[]> Chevrons(int n, bool rocker)
        {
            // Each chevron is 9 from tip to arm end, plus T. For example, three chevrons with no
            // rocker are 3×3.6 + 2×2.6 + 9 = 25 tall, so top = (36 − 25) / 2 = 5.5. With a rocker
            // the height is 35.2 and top is 0.4.
            double h = n * T + (n - 1) * Gap + 9 + (rocker ? 10.2 : 0);
            double top = (Size - h) / 2;
            const double span = 16;

            List<(double, double)[]> list = new List<(double, double)[]>();
            for (int i = 0; i < n; i++)
            {
                list.Add(new[]
                {
                    (Size / 2 - span, top + 9),
                    (Size / 2,        top),
                    (Size / 2 + span, top + 9),
                    (Size / 2 + span, top + 9 + T),
                    (Size / 2,        top + T),
                    (Size / 2 - span, top + 9 + T)
                });
                top += T + Gap;
            }

            if (rocker)
            {
                const double rise = 4;
                // After the loop, top has moved on once too often. Stepping back T + Gap finds the
                // last chevron's top, 9 + T reaches its lowest point, and Gap leaves the space
                // before the rocker.
                double baseY = top - T - Gap + 9 + T + Gap;
                List<(double, double)> raised = new List<(double, double)>();
                List<(double, double)> fallen = new List<(double, double)>();
                const int steps = 8;
                for (int i = 0; i <= steps; i++)
                {
                    double f = (double)i / steps;
                    // The rocker spans 32 units centred on the square, from x = 2 to x = 34.
                    double x = (Size - 32) / 2 + f * 32;
                    double bow = rise * Math.Sin(Math.PI * f);
                    raised.Add((x, baseY + bow + T));
                    fallen.Add((x, baseY + bow));
                }
                // The lower edge is reversed so the two edges together trace one closed outline:
                // along the bottom left to right, then back along the top.
                fallen.Reverse();
                list.Add(raised.Concat(fallen).ToArray());
            }
            return list;
        }

        // The wreath's shapes with a star set inside it.
        private static List<(double X, double Y)[]> StarInWreath()
        {
            List<(double, double)[]> shapes = new List<(double, double)[]>(InsigniaWreath.Shapes);
            shapes.Add(SquadPatches.Star(Size / 2, 16.919999999999998, 7.92, 3.3264).ToArray());
            return shapes;
        }

        // Upright bars, side by side with a gap between them.
        private static List<(double X, double Y)[]> Bars(int n)
        {
            // This T shadows the class's chevron thickness. Bars are 6 wide.
            const double T = 6;
            double h = 26;
            // For example, two bars are 2×6 + 5 = 17 wide, so they start at left = 9.5.
            double w = n * T + (n - 1) * 5;
            double left = (Size - w) / 2;
            double top = (Size - h) / 2;

            List<(double, double)[]> list = new List<(double, double)[]>();
            for (int i = 0; i < n; i++)
            {
                list.Add(new[] { (left, top), (left + T, top), (left + T, top + h), (left, top + h) });
                left += T + 5;
            }
            return list;
        }
    }
}
