/*
 * Builds and keeps a Godot overlay strip of square pawn tiles, along with a per-pawn details card,
 * short flash messages and a stack of dispatch notices. Host code wires the data sources and
 * actions through Install, InstallResolver and InstallCard, then calls Rebuild again and again.
 * Each Rebuild gathers colonist facts, orders them and adds ghost tiles for recent deaths. It
 * rebuilds the node tree only when a shape key made from options, tile size, screen width and
 * member details changes; otherwise it refreshes tooltips in place. Status cues on each tile are
 * driven by per-frame visibility checks. Portraits render once in their own SubViewport and are
 * carried into the next build when the pawn's kit is unchanged. All state sits in static fields,
 * so tiles, drag state, ghosts, history and the open card persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
namespace RankAndFile
{
    // The colonist bar — top-down and compact, so a mob of player pawns fits along one edge.
    //
    // Each tile is square and carries, with no legend to memorise: the pawn's portrait (rendered
    // in its kit), a health bar fading from green to red, a red strip while it is bleeding, a
    // pulsing border while in a mental break, a pulsing dot when it is about to break, gold pips
    // for rank, and coloured rims for drafted and selected.
    //
    // Every cue lives on a child of the tile itself and is only shown while it is true.
    internal static class ColonistBar
    {
        /// <summary>
        /// The flash layer and the card layer also use this value, so the bar and both of those
        /// draw at the same canvas depth. Dispatches use their own, higher layer.
        /// </summary>
        private const int LayerNum = 12;         // above the game's top bar, below system UI
        /// <summary>
        /// These come from ColonistBarLayout, so placement here agrees with the layout maths there.
        /// Spacing is both the flow's separation and the per-tile term in the row width and strip
        /// height that Build computes.
        /// </summary>
        private const float BarTopY = ColonistBarLayout.BarTopY, BarInsetLeft = ColonistBarLayout.BarInsetLeft, BarInsetRight = ColonistBarLayout.BarInsetRight, Spacing = ColonistBarLayout.ChipSpacing;
        private const int MaxRows = ColonistBarLayout.MaxRows;
        /// <summary>
        /// BuildPortrait puts both the backdrop quad and the camera at HeadHeight. The camera sits
        /// CameraDistance in front of the rig's origin and looks straight back at it.
        /// </summary>
        private const float HeadHeight = 1.56f, CameraDistance = 1.08f;   // to the eye line, backed off
        private const float PortraitYaw = 21f;                 // turned three-quarters
        /// <summary>
        /// Measured as a straight-line distance from _dragFrom. A press that is released before
        /// moving this far counts as a click and selects the pawn instead of reordering.
        /// </summary>
        private const float DragSlopPx = 6f;                   // how far a press must travel before it is a drag

        /// <summary>
        /// The bar's own layer. Rebuild treats it as built only while it is valid and inside the
        /// tree. Drop frees it and clears every reference into it.
        /// </summary>
        private static Godot.CanvasLayer _canvas;
        private static Godot.BoxContainer _root;                      // the box holding the flow
        private static Godot.FlowContainer _flow;                     // our top-down flow — squares wrapping left-to-right
        private static Godot.ColorRect _marker;                        // the drop-indicator bar
        /// <summary>
        /// Source of bar members, set by Install. While it is null, Rebuild returns at once and
        /// nothing is drawn.
        /// </summary>
        private static Func<List<ColonistFact>> _colonists;
        // Where a colonist's squad sits in the hosting mod's squad list.
        private static Func<List<string>> _squadOrder;
        /// <summary>
        /// Called with a pawn id and an additive flag: true for shift-clicks and sweep pickups,
        /// false for a plain click.
        /// </summary>
        private static Action<string, bool> _select;
        private static Action<string> _focus, _openSheet;
        /// <summary>
        /// Asked each frame by the selected rim's live check. The rim stays hidden while this is
        /// unset.
        /// </summary>
        private static Func<Human, bool> _isSelected;
        /// <summary>
        /// Expected to give a fraction. The health bar clamps it to 0..1 and hides itself at NaN or
        /// at 0.999 and above.
        /// </summary>
        private static Func<Human, double> _health01;
        // Drag state — the tile whose pointer-down is being tracked, where the press began
        // (so a click is told from a drag), and whether that's a drag yet.
        private static string _dragId;
        private static Vector2 _dragFrom;
        private static bool _dragging;
        /// <summary>
        /// Setting this to null makes the next Rebuild do a full build even when the composed key
        /// is unchanged. Option changes, card toggles, drops and ghost dismissals all clear it that
        /// way.
        /// </summary>
        private static string _shapeKey;                              // rebuild only when the members actually change
        /// <summary>
        /// Counts full builds only; tooltip-only refreshes do not add to it.
        /// </summary>
        private static int _rebuilds;
        /// <summary>
        /// When set, Rebuild drops the canvas and clears the shape key, so clearing the flag later
        /// forces a fresh build.
        /// </summary>
        internal static bool DevDisabled;                             // turns the bar off
        /// <summary>
        /// Build resets this to zero and each Live call adds one. PerfReport shows it only while a
        /// canvas exists.
        /// </summary>
        private static int _liveCount;                                // live checks wired this build
        /// <summary>
        /// Held in Stopwatch ticks. PerfReport turns it into milliseconds and then zeroes it,
        /// together with _liveCalls and _perfFrame0.
        /// </summary>
        private static long _liveTicks;                               // total time spent inside live checks since the last perf read
        private static long _liveCalls;                               // how many live checks have run since the last perf read
        private static long _perfFrame0;                              // Godot.Engine.GetProcessFrames() at the last perf read
        /// <summary>
        /// HarvestPortraits resets this to zero and each successful AdoptPortrait adds one. Rebuild
        /// logs it after Build.
        /// </summary>
        private static int _adopted;                                  // portraits this rebuild won back from the harvest, not rebuilt

        // Opens the squad panel.
        internal static Action OpenSquads;
        /// <summary>
        /// Menu item ids given to the PopupMenu and matched in OnOption. The single-digit ids stay
        /// below OptTileBase, so they never overlap the tile-size ids.
        /// </summary>
        private const int OptSquads = 8;
        private const int OptHealth = 1, OptInjury = 2, OptMood = 3, OptRank = 4, OptNeeds = 5, OptActivity = 6, OptPalette = 7;
        private const int OptHide = 9;

        /// <summary>
        /// OnOption gets the size back as id - 100. So id 100 is Auto (a TileOverride of 0), and a
        /// 48 px choice, if offered, would use id 148.
        /// </summary>
        private const int OptTileBase = 100;    // +0 is Auto; +size is a fixed tile size in px

        /// <summary>
        /// Created by Flash the first time it is needed and reused after that. Its children are
        /// cleared on each flash, so only one message shows at a time.
        /// </summary>
        private static CanvasLayer _flashLayer;
        /// <summary>
        /// ActivityNow keeps a pawn counted as fighting while fewer than this many milliseconds
        /// have passed since its last observed shot.
        /// </summary>
        private const ulong EngagedHoldMs = 4000;   // how long after a shot a pawn still counts as fighting

        // ─── Pawn details card ──────────────────────────────────────────────
        private static string _cardId;                // the pawn the card is showing, or null when closed
        /// <summary>
        /// The layer is created once by OpenCard and reused. The card panel under it is replaced on
        /// every open.
        /// </summary>
        private static Godot.CanvasLayer _cardLayer;
        private static Godot.PanelContainer _card;
        /// <summary>
        /// Set by InstallCard. When it is null, the card and history use facts whose Discipline is
        /// NaN, so the discipline meter and samples show nothing usable.
        /// </summary>
        private static Func<Human, RafCardFacts> _rafFacts;
        private static string _lastDanger;            // the pawn Tab last jumped to
        private static HashSet<string> _sweep;        // pawns picked up by a shift-drag sweep, or null
        /// <summary>
        /// Caps how many kit-change portrait redraws one RefreshTooltips pass performs, so many
        /// changes are spread over several Rebuild calls.
        /// </summary>
        private const int PortraitRedrawsPerPass = 4;
        /// <summary>
        /// Zeroed just before each delayed Repaint, so the diagnostic line reports the count for
        /// one portrait.
        /// </summary>
        private static int _repaintedMeshes;          // meshes repainted for the last portrait

        /// <summary>
        /// Unshaded replacement for pawn materials. When enableTintMask is on, it multiplies the
        /// albedo by a mask mix: red scaled by PrimaryColor, green by SecondaryColor, blue left
        /// untinted. It then adds fixed key, fill and rim terms from the surface normal and clamps
        /// the result. PortraitVersion copies the five source parameters across.
        /// </summary>
        private const string PortraitShaderCode = "shader_type spatial;\nrender_mode unshaded;\nuniform sampler2D ColorMask : source_color, filter_linear_mipmap, repeat_enable;\nuniform sampler2D AlbedoMask : source_color, filter_linear_mipmap, repeat_enable;\nuniform vec4 PrimaryColor : source_color = vec4(1.0);\nuniform vec4 SecondaryColor : source_color = vec4(1.0);\nuniform bool enableTintMask = true;\nuniform vec4 FillColor : source_color = vec4(0.58, 0.64, 0.78, 1.0);\nuniform vec4 RimColor : source_color = vec4(0.66, 0.74, 0.88, 1.0);\nvoid fragment() {\n  vec4 finalAlbedo = texture(AlbedoMask, UV);\n  if (enableTintMask) {\n    vec4 m = texture(ColorMask, UV);\n    finalAlbedo *= (m.r * PrimaryColor) + (m.g * SecondaryColor) + (m.b * vec4(1.0));\n  }\n  vec3 n = normalize(NORMAL);\n  vec3 key = normalize(vec3(0.38, 0.42, 0.82));\n  vec3 fill = normalize(vec3(-0.55, 0.10, 0.55));\n  float kd = clamp(dot(n, key), 0.0, 1.0);\n  float fd = clamp(dot(n, fill), 0.0, 1.0);\n  vec3 lit = finalAlbedo.rgb * (0.66 + 0.50 * kd);\n  lit += finalAlbedo.rgb * FillColor.rgb * (0.16 * fd);\n  float rim = pow(1.0 - clamp(dot(n, vec3(0.0, 0.0, 1.0)), 0.0, 1.0), 4.0);\n  lit += RimColor.rgb * rim * 0.18;\n  ALBEDO = clamp(lit, vec3(0.0), vec3(1.0));\n}\n";
        /// <summary>
        /// Draws a vertical gradient from BottomColor to TopColor over the quad's UV, darkened
        /// toward the edges by a radial smoothstep. Culling is off and it never writes depth.
        /// </summary>
        private const string BackdropShaderCode = "shader_type spatial;\nrender_mode unshaded, cull_disabled, depth_draw_never;\nuniform vec4 TopColor : source_color;\nuniform vec4 BottomColor : source_color;\nvoid fragment() {\n  vec3 g = mix(BottomColor.rgb, TopColor.rgb, clamp(UV.y, 0.0, 1.0));\n  float v = smoothstep(0.95, 0.20, length(UV - vec2(0.5)));\n  ALBEDO = g * (0.62 + 0.38 * v);\n}\n";
        /// <summary>
        /// Both shaders are compiled lazily through the BackdropShader and PortraitShader
        /// properties, and one instance is shared by every portrait.
        /// </summary>
        private static Shader _backdropShader;
        private static Shader _portraitShader;
        /// <summary>
        /// Maps an agent id to a live Human. Set by InstallResolver and called only through
        /// ResolvePawn, which turns a missing resolver or a throw into null.
        /// </summary>
        private static Func<string, Human> _resolve;

        // ─── Colonist card — the tactical view ──────────────────────────

        /// <summary>The nearest hostiles as seen from one pawn at the moment the card was filled.</summary>
        private struct Threat
        {
            /// <summary>
            /// The current attack target when it is an agent, otherwise the nearest hostile. Null
            /// means no hostiles were found, and every other field is then default.
            /// </summary>
            public Agent Enemy;
            public double Distance;
            /// <summary>
            /// Counts how many of the Considered enemies (at most eight) pass the line-of-sight
            /// test toward the pawn.
            /// </summary>
            public int SeenBy;
            public int Considered;
            public bool ProneHides;   // not seen when prone, but some are while standing
        }

        /// <summary>
        /// Minimum width of the card's content column. The shell's 16 px side margins add to this.
        /// </summary>
        private const float CardW = 384;
        /// <summary>
        /// A null or freed body tells FillCard to rebuild the whole card frame before filling it.
        /// </summary>
        private static VBoxContainer _cardBody;
        private static Label _cardName;               // full name, upper-left big type
        private static Label _cardEyebrow;            // small caps rank · squad line
        private static Label _cardStatus;             // STATUS pill the PanelContainer wraps
        private static PanelContainer _cardChip;
        /// <summary>
        /// Kept so FillCard can recolour the status chip's border without rebuilding the header.
        /// </summary>
        private static StyleBoxFlat _chipBox;
        private static Button _openInv;
        /// <summary>
        /// SampleHistory adds one sample per Rebuild call. TacticalPage turns the sample count back
        /// into minutes on the basis of that cadence.
        /// </summary>
        private const int HistoryLen = 60;            // samples kept per pawn, every 2 s
        /// <summary>
        /// Dispatch removes the oldest notices until fewer than this many remain, then adds the new
        /// one, so at most three show.
        /// </summary>
        private const int MaxDispatches = 3;
        private static CanvasLayer _dispatchLayer;
        private static VBoxContainer _dispatchBox;

        /// <summary>
        /// These are properties, so every read follows Opts.Colourblind. Colours baked into nodes
        /// change only when a rebuild recreates them. Checks that assign colours every frame, such
        /// as the health fill, switch palettes at once.
        /// </summary>
        private static Color MoodLow => Opts.Colourblind ? new Color(0.94f, 0.89f, 0.26f, 1f) : new Color(0.98f, 0.72f, 0.22f, 1f);
        private static Color MoodBreak => Opts.Colourblind ? new Color(0.84f, 0.37f, 0f, 1f) : new Color(0.95f, 0.25f, 0.2f, 1f);
        private static Color HealthHigh => Opts.Colourblind ? new Color(0.34f, 0.71f, 0.91f, 1f) : new Color(0.45f, 0.85f, 0.35f, 1f);
        private static Color MentalEdge => Opts.Colourblind ? new Color(0.8f, 0.47f, 0.65f, 1f) : new Color(0.66f, 0.4f, 0.98f, 1f);
        private static Color DownedTint => Opts.Colourblind ? new Color(0.84f, 0.37f, 0f, 0.45f) : new Color(0.75f, 0.08f, 0.06f, 0.45f);

        /// <summary>
        /// Stores the callbacks and loads saved options, but builds nothing. The first Rebuild
        /// after this draws the bar.
        /// </summary>
        internal static void Install(
            Func<List<ColonistFact>> colonists,
            Func<List<string>> squadOrder,
            Action<string, bool> select,
            Action<string> focus,
            Action<string> openSheet,
            Func<Human, bool> isSelected,
            Func<Human, double> health01)
        {
            _colonists = colonists;
            _squadOrder = squadOrder;
            _select = select;
            _focus = focus;
            _openSheet = openSheet;
            _isSelected = isSelected;
            _health01 = health01;
            LoadOptions();
            Log.Info("[bar] colonist bar wired (pawn-only).");
        }

        // ---------------------------------------------------------------- lifecycle
        private static float ScreenWidth()
        {
            // Falls back to the layout's reference width in four cases: no UI instance, no
            // viewport, a visible width of 100 px or less, or a read that throws.
            try
            {
                Godot.Viewport vp = GameUI.Instance?.GetViewport();
                float w = vp == null ? 0 : vp.GetVisibleRect().Size.X;
                return w > 100 ? w : ColonistBarLayout.ReferenceWidth;
            }
            catch { return ColonistBarLayout.ReferenceWidth; }
        }

        /// <summary>
        /// Freeing the canvas takes every tile, the flow, the marker and the options button with
        /// it, and any portraits still parented to tiles. That is why Build harvests portraits
        /// before calling this. The flash, card and dispatch layers are separate and survive.
        /// </summary>
        internal static void Drop()
        {
            try { _canvas?.QueueFree(); } catch { }
            _canvas = null; _root = null; _flow = null; _marker = null;
            _tiles.Clear();
        }

        /// <summary>
        /// Called repeatedly by the host. The order of the early returns decides what still happens
        /// while the bar is disabled, dragging, hidden or empty.
        /// </summary>
        internal static void Rebuild()
        {
            try
            {
                if (_colonists == null) return;
                // Runs before the disabled and mid-drag returns, so card history keeps accruing
                // while the bar is off or a tile is being carried.
                SampleHistory();
                if (DevDisabled) { if (_canvas != null) Drop(); _shapeKey = null; return; }
                if (_dragging) return;   // never rebuild mid-drag, or the drag target vanishes under the pointer

                // A null result from the source is treated as an empty colony.
                List<ColonistFact> facts = _colonists() ?? new List<ColonistFact>();
                List<BarPawn> pawns = new List<BarPawn>(facts.Count);
                Dictionary<string, ColonistFact> byId = new Dictionary<string, ColonistFact>(StringComparer.Ordinal);
                _squadOf.Clear();
                foreach (ColonistFact f in facts)
                {
                    // Skips facts with no id and repeats of an id already seen. The first fact for
                    // an id wins, and each id appears at most once.
                    if (string.IsNullOrEmpty(f.AgentId) || byId.ContainsKey(f.AgentId)) continue;
                    byId[f.AgentId] = f;
                    _squadOf[f.AgentId] = f.SquadId;
                    // The fact's rank level becomes the sort key that ColonistBarOrder.Arrange
                    // uses within a squad.
                    pawns.Add(new BarPawn { Id = f.AgentId, SquadId = f.SquadId, Name = f.Name, RankOrder = f.RankLevel });
                }

                // Squad order first, ranks within, then any custom drag order on top.
                List<string> order = ColonistBarOrder.Arrange(pawns, CustomOrder, _squadOrder?.Invoke());

                // Tile size comes from the living count before ghosts are added, so a death alone
                // does not resize the tiles.
                int size = Opts.TileSizeFor(order.Count);

                // Pawns that just died stay on as ghost tiles for a while.
                order = UpdateGhosts(order, byId);

                // UpdateGhosts has already written each ghost's fact into byId, which byId[m]
                // below relies on. The key holds options, tile size and screen width (so a resize
                // rebuilds). For each member in order it adds a dead marker, id, rank, squad and
                // name; pawn p7, rank 2, squad sq1, name N adds "p7:2:sq1:N,". Health, mood,
                // drafting and selection are not in the key, because live checks and tooltips
                // carry them.
                System.Text.StringBuilder sk = new System.Text.StringBuilder().Append(Opts.Serialize()).Append(size).Append('@').Append((int)ScreenWidth()).Append('|');
                foreach (string m in order)
                {
                    ColonistFact f = byId[m];
                    sk.Append(f.Dead ? "+" : "").Append(m).Append(':').Append(f.RankLevel).Append(':').Append(f.SquadId).Append(':').Append(f.Name).Append(',');
                }
                string key = sk.ToString();

                // A freed or detached canvas counts as not built, which forces a full build even
                // when the key matches.
                bool built = _canvas != null && GodotObject.IsInstanceValid(_canvas) && _canvas.IsInsideTree();
                if (Opts.Hidden)
                {
                    // Only the options button stays, so "hidden" genuinely means the whole
                    // bar is hidden and not merely empty.
                    if (built && _shapeKey == "hidden") return;
                    // ToggleHidden and OnOption both clear _shapeKey, so leaving hidden mode
                    // always rebuilds rather than matching this sentinel.
                    Drop(); _shapeKey = "hidden";
                    BuildHiddenStub(); return;
                }

                // With no members the whole canvas goes, including the options button. The key is
                // still stored, so a later non-empty scan is compared against this empty state.
                if (order.Count == 0)
                {
                    _shapeKey = key;
                    if (_canvas != null) Drop();
                    DiagOnce("chips=0", "nothing to draw — the colonist scan produced no pawns");
                    return;
                }
                // Nothing structural changed: refresh the tooltips in place instead of rebuilding.
                if (built && key == _shapeKey)
                {
                    // Besides tooltips, this redraws a few portraits whose kit changed since they
                    // were drawn.
                    RefreshTooltips(byId);
                    return;
                }
                _shapeKey = key;

                // Logged before Build so that a rebuild which throws still shows up in the log.
                Log.Info("[bar] rebuild #" + (++_rebuilds) + " — " + order.Count + " pawn(s), " + size + "px tiles");
                Stopwatch clock = Stopwatch.StartNew();
                // _adopted, reported on the next line, is counted inside this Build by
                // HarvestPortraits and AdoptPortrait.
                Build(order, byId, size);
                Log.Info("[bar] rebuild took " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms (" + order.Count + " tiles, " + _adopted + " portrait(s) reused)");
            }
            catch (Exception e)
            {
                // The new key is already stored, but with the canvas gone the next Rebuild does
                // not count as built, so it tries a full build again.
                Log.Warn("[bar] rebuild failed (non-fatal): " + e.Message);
                Drop();
            }
        }

        /// <summary>
        /// The steps must run in this order. Old portraits are pulled out of their tiles before
        /// Drop frees the tiles; the new tiles adopt them by id; FreeHarvest then frees whatever no
        /// tile claimed. _tileHuman is cleared only here, after UpdateGhosts in Rebuild has read
        /// the previous build's entries to detect deaths.
        /// </summary>
        private static void Build(List<string> order, Dictionary<string, ColonistFact> byId, int size)
        {
            _liveCount = 0;
            _tileHuman.Clear();
            HarvestPortraits(size);
            Drop();
            _pawnCache.Clear();
            // From here _arranged is this build's order, ghosts included. Drag maths, danger
            // cycling, history sampling and the next death check all read it.
            _arranged.Clear(); _arranged.AddRange(order);

            // The column's width and how many tiles fit in a row — everything below positions this rect.
            float screenW = ScreenWidth();
            // maxPerRow is how many tiles fit in the band for this screen width. rows is how many
            // rows all tiles need, and rowsShown is capped for display.
            int maxPerRow = ColonistBarLayout.ChipsPerRow(ColonistBarLayout.BandWidthFor(screenW), size, Spacing);
            int rows = ColonistBarLayout.RowsNeeded(order.Count, maxPerRow);
            int rowsShown = ColonistBarLayout.RowsShown(rows);
            bool scrolls = ColonistBarLayout.NeedsScroll(rows, MaxRows);
            // Each shown row is a tile, its card tab, the 1 px cell separation and the flow
            // spacing. With 48 px tiles the tab is 8 px (48 / 6), so a row takes 48 + 8 + 1 +
            // Spacing.
            float stripH = rowsShown * (size + TabH(size) + 1f + Spacing);
            // n tiles per balanced row take n * (size + Spacing), minus the trailing Spacing, plus
            // 1 px. Five 48 px tiles with Spacing 4 give 5 * 52 - 4 + 1 = 257.
            float rowW = ColonistBarOrder.BalancedPerRow(order.Count, maxPerRow, MaxRows) * (size + Spacing) - Spacing + 1f;
            float xL = (float)ColonistBarLayout.LeftFor(screenW, rowW);

            GameUI ui = GameUI.Instance;
            // The previous canvas was already dropped above, so a missing UI leaves no bar at all
            // until a later Rebuild finds one.
            if (ui == null) { DiagOnce("nohost", "GameUI.Instance is null at rebuild — the bar has nowhere to attach"); return; }

            // Uses the same name and layer as the hidden stub's canvas.
            _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileColonistBar" };
            ui.AddChild(_canvas);

            // The canvas exists from here on, which BuildOptionsButton needs: it does nothing
            // while _canvas is null.
            _root = WidgetMaker.MakeBoxContainer("Bar Root", _canvas, WidgetMaker.Orientation.Vertical);
            if (_root == null) { DiagOnce("noroot", "WidgetMaker returned no root container"); Drop(); return; }
            // All anchors are 0, so these offsets are absolute pixels from the screen's top-left
            // corner.
            _root.SetAnchorAndOffset(Side.Left, 0, xL); _root.SetAnchorAndOffset(Side.Right, 0, xL + rowW);
            _root.SetAnchorAndOffset(Side.Top, 0, BarTopY); _root.SetAnchorAndOffset(Side.Bottom, 0, BarTopY + stripH);
            _root.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;   // the strip is a column, not a blocker

            // The options button rides beside the last tile, not at the strip's end —
            // otherwise a two-row strip would strand it down by the second row.
            BuildOptionsButton(xL + rowW + Spacing + 2f, BarTopY, size);

            // A ScrollContainer caps the strip at MaxRows. The options button stays
            // OUTSIDE the scroll, so it never scrolls away with the strip.
            Node flowHost = _root;
            // If MakeScrollContainer returns null, the flow attaches straight to the root and the
            // strip is not capped.
            if (scrolls)
            {
                ScrollContainer sc = WidgetMaker.MakeScrollContainer("Bar Scroll", _root, WidgetMaker.ScrollType.Horizontal);
                if (sc != null)
                {
                    sc.MouseFilter = Godot.Control.MouseFilterEnum.Pass;   // wheel-scroll passes back to the game
                    sc.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
                    sc.SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill;
                    flowHost = sc;
                }
            }
            _flow = WidgetMaker.MakeFlowContainer("Bar Flow", flowHost, WidgetMaker.Orientation.Horizontal);
            // A null flow drops the half-built canvas, because BuildTile and NewCell need _flow.
            if (_flow == null) { DiagOnce("noflow", "WidgetMaker returned no flow container"); Drop(); return; }
            _flow.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;   // empty strip should not eat clicks meant for the game under it
            _flow.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            _flow.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkBegin;
            _flow.Alignment = FlowContainer.AlignmentMode.Center;    // a short last row sits in the middle, not along the right edge
            // Pin the flow's separations.
            _flow.AddThemeConstantOverride("h_separation", (int)Spacing);
            // Both separations are truncated to whole pixels by the int cast.
            _flow.AddThemeConstantOverride("v_separation", (int)Spacing);

            // Tiles are built in arranged order, so _tiles lists ids in the same order as
            // _arranged. The sweep, marker and drop maths depend on that.
            foreach (string id in order) BuildTile(byId[id], size);

            // Drop indicator — two px wide, the tile's own height.
            _marker = new ColorRect { Color = DropMarker, Visible = false, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            _marker.Size = new Vector2(2, size);
            // The marker is parented to the canvas rather than the flow, so it takes no slot among
            // the tiles and can sit between them.
            _canvas.AddChild(_marker);

            // Frees every harvested portrait that no new tile adopted.
            FreeHarvest();

            // Layout lands a frame later; log it once it has.
            _root.GetTree().CreateTimer(1.0, true, false, false).Timeout += LogLayoutAfterFrame;
            // Kept across refreshes: the card is re-placed under its tile once the new tiles are laid out.
            if (_cardId != null) _root.GetTree().CreateTimer(0.05, true, false, false).Timeout += PlaceCard;
            // The key includes count and size, so each distinct combination is logged once per
            // session.
            DiagOnce("built:" + order.Count + "/" + size,
                "built — pawns=" + order.Count + " tile=" + size + " perRow=" + maxPerRow + " rows=" + rowsShown + " scrolls=" + scrolls + " customOrder=" + CustomOrder.Count);
        }

        /// <summary>
        /// Builds one living tile. Children draw in the order they are added: portrait, downed,
        /// mental, bleed, health, mood dot, rank pips, drafted, selected, then hover. The closures
        /// capture pawn as resolved now, so only a rebuild rebinds them to a new object.
        /// </summary>
        private static void BuildTile(ColonistFact f, int size)
        {
            string id = f.AgentId;
            // Dead members get the static ghost tile and no live checks.
            if (f.Dead) { BuildGhostTile(f, size); return; }

            Human pawn = ResolvePawn(id);
            // Held weakly so the next UpdateGhosts can see whether this pawn died without keeping
            // it alive.
            if (pawn != null) _tileHuman[id] = new WeakReference<Human>(pawn);
            Panel tile = new Panel
            {
                Name = "Bar Tile " + id,
                CustomMinimumSize = new Vector2(size, size),
                MouseFilter = Godot.Control.MouseFilterEnum.Stop,
                TooltipText = Tooltip(f)
            };
            // The panel style is a dark fill with a 1 px edge. Status rims drawn on top use
            // transparent fills, so they only add borders.
            tile.AddThemeStyleboxOverride("panel", Box(TileBg, TileEdge, 1, 3));

            Control cell = NewCell();
            cell.AddChild(tile);
            // Registers the tile for drag, sweep, card placement and tooltip refresh. Drop clears
            // the list.
            _tiles.Add((id, tile));

            // --- The card tab below the tile ---
            BuildCardTab(cell, id, size);

            // --- The pawn's portrait, in its kit ---
            string look = LookOf(pawn);
            // An adopted portrait is reused only when its look key matches exactly. Otherwise a
            // fresh one is built and its look recorded, so RefreshTooltips can spot later kit
            // changes. A null look never matches, so a pawn without an inventory gets a fresh
            // portrait on every rebuild.
            if (!AdoptPortrait(id, look, tile))
            {
                _look[id] = look;
                BuildPortrait(id, f.Name, size - 2, size - 2, tile);
            }

            // --- Downed: a red tint with a white cross, only while down. ---
            Panel down = Overlay(tile, "Downed"); {

                // A semi-transparent red wash under the two white bars of the cross.
                down.AddChild(Fill(DownedTint));

                // The cross arms are at least 2 px thick and span 36% of the tile. A 48 px tile
                // gives arms about 3.4 px thick and 17.3 px long.
                float armM = Math.Max(2, size / 14f), len = size * 0.36f;
                down.AddChild(Centered(Colors.White, armM, len));
                down.AddChild(Centered(Colors.White, len, armM));
            }
            // IsDeadOrDowned also reads true for the dead, but dead members are drawn as ghost
            // tiles instead.
            Live(down, () => pawn != null && SafeDowned(pawn));

            // --- Mental break: a border that pulses while the state is entered. ---
            Panel mental = Overlay(tile, "Mental");
            mental.AddThemeStyleboxOverride("panel", Box(new Color(0, 0, 0, 0), MentalEdge, 2, 3));
            // A 28% alpha copy of the edge colour fills the tile under the border.
            Color ring = MentalEdge; ring.A = 0.28f;
            mental.AddChild(Fill(ring));                  // a soft scrim so the border reads between tiles
            // Hidden while the pawn is downed, so the downed cross is the only cue then.
            Live(mental, () => pawn != null && InMental(pawn) && !SafeDowned(pawn));
            try
            {
                // Zero loops means endless in Godot tweens. Alpha runs down to 0.45 and back over
                // 1.2 s. If tween creation fails, the border still shows without the pulse.
                Godot.Tween pulse = mental.CreateTween().SetLoops(0);
                pulse.TweenProperty(mental, "modulate:a", 0.45f, 0.6);
                pulse.TweenProperty(mental, "modulate:a", 1.0f, 0.6);
            }
            catch { }

            // Bottom-edge unit height, at least 3 px, size / 12. The bleed strip is strip + 1 tall
            // and the health track is stacked directly above it.
            float strip = Math.Max(3, size / 12f);

            // --- Bleeding: a pulsing red strip along the bottom, shortening as blood runs out. ---
            if (Opts.ShowInjury)
            {
               // Strip pins this to the bottom edge: 2 px in from each side, 1 px up from the
               // bottom.
               ColorRect bleed = Strip(tile, MoodBreak, strip + 1);
               // Every check sets the strip's right anchor to the blood left, with at least 8%
               // kept visible. BloodLoss 0.3 shows 0.7 of the width; BloodLoss 0.97 still shows
               // 0.08.
               Live(bleed, () => { if (pawn == null || !Bleeding(pawn)) return false; ComplexHealthTracker hc = Complex(pawn); bleed.AnchorRight = hc == null ? 1f : Math.Max(.08f, Math.Min(1f, 1f - hc.BloodLoss)); return true; });
               try { Godot.Tween bt = bleed.CreateTween().SetLoops(0); bt.TweenProperty(bleed, "modulate:a", 0.3f, 0.45); bt.TweenProperty(bleed, "modulate:a", 1f, 0.45); } catch { }
            }

            // --- Health: a green→amber→red bar along the bottom edge (when it matters) ---
            if (Opts.ShowHealth && pawn != null && _health01 != null)
            {
                ColorRect track = new ColorRect { Color = new Color(0, 0, 0, 0.65f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                tile.AddChild(track);
                track.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomWide);
                track.OffsetLeft = 2; track.OffsetRight = -2;
                // With strip = 4, the track spans from 11 px to 6 px above the bottom edge. That
                // ends exactly where the 5 px bleed strip (6 px to 1 px) begins.
                track.OffsetTop = -2 * strip - 3; track.OffsetBottom = -strip - 2;
                ColorRect fill = new ColorRect { Color = HealthHigh, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                track.AddChild(fill);
                // The fill covers the track, and only its right anchor moves with health.
                fill.AnchorLeft = 0; fill.AnchorTop = 0; fill.AnchorBottom = 1; fill.AnchorRight = 1;
                fill.OffsetLeft = fill.OffsetTop = fill.OffsetRight = fill.OffsetBottom = 0;
                Live(track, () =>
                {
                    if (SafeDowned(pawn)) return false;   // the downed cross already says it
                    double v = _health01(pawn);
                    // Hidden at NaN and at 0.999 or above, so the bar appears only after some
                    // health is lost.
                    if (double.IsNaN(v) || v >= 0.999) return false;
                    v = Math.Max(0, Math.Min(1, v));
                    fill.AnchorRight = (float)v;
                    // Below 0.34 draws in the break colour and below 0.67 in the low-mood colour;
                    // anything higher is HealthHigh. A value of 0.5 is amber.
                    fill.Color = v < 0.34 ? MoodBreak : (v < 0.67 ? MoodLow : HealthHigh);
                    return true;
                });
            }

            // --- Mood: only "Breaking" draws, as a pulsing dot. ---
            float pipSize = Math.Max(7, size / 5f);
            // The dot is at least 7 px, size / 5, placed 3 px in from the top-left corner.
            if (Opts.ShowMood)
            {
                Panel breakPip = Dot(tile, MoodBreak, pipSize);
                // MoodNow returns Unknown for a null pawn, so this check needs no null guard.
                Live(breakPip, () => MoodNow(pawn) == MoodState.Breaking);
                try { Godot.Tween pt = breakPip.CreateTween().SetLoops(0); pt.TweenProperty(breakPip, "modulate:a", 0.35f, 0.5); pt.TweenProperty(breakPip, "modulate:a", 1.0f, 0.5); } catch { }
            }

            // --- Rank: gold pips inside the tile, up to three.
            if (Opts.ShowRank && f.RankPips > 0)
            {
                // Each bar is at least 6 px wide and 2 px tall. On a 48 px tile they are 9.6 by
                // 2.4 px.
                float pw = Math.Max(6, size / 5f), ph = Math.Max(2, size / 20f);
                // One pip uses the plain gold; two or more use the brighter gold.
                Color pipCol = f.RankPips >= 2 ? RankPipHigh : RankPip;
                // At most three bars, stacked down from the top-right corner 1 px apart. On a 48
                // px tile their tops are at 3, 6.4 and 9.8 px.
                for (int i = 0; i < Math.Min(3, f.RankPips); i++)
                {
                    ColorRect p = new ColorRect { Color = pipCol, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                    tile.AddChild(p);
                    p.SetAnchorsPreset(Godot.Control.LayoutPreset.TopRight);
                    p.OffsetLeft = -pw - 3; p.OffsetRight = -3;
                    p.OffsetTop = 3 + i * (ph + 1); p.OffsetBottom = 3 + i * (ph + 1) + ph;
                }
            }

            // --- Drafted / selected, as coloured rims ---
            Panel drafted = Overlay(tile, "Drafted"); {
                // Drafted draws a 2 px rim. The selected rim added next is 1 px and draws on top
                // of it.
                drafted.AddThemeStyleboxOverride("panel", Box(new Color(0, 0, 0, 0), DraftedEdge, 2, 3));
            }

            Live(drafted, () => pawn != null && SafeDrafted(pawn));

            Panel selected = Overlay(tile, "Selected"); {
                selected.AddThemeStyleboxOverride("panel", Box(new Color(0, 0, 0, 0), SelectedEdge, 1, 3));
            }

            // Hidden while no selection callback is installed.
            Live(selected, () => pawn != null && _isSelected != null && _isSelected(pawn));

            // --- Hover + drag/drop + click: a faint wash on enter
            Panel hover = Overlay(tile, "Hover");
            hover.AddChild(Fill(new Color(1, 1, 1, 0.10f)));
            hover.Visible = false;
            // Each handler checks the overlay is still valid before touching it.
            tile.MouseEntered += () => { if (GodotObject.IsInstanceValid(hover)) hover.Visible = true; };
            tile.MouseExited += () => { if (GodotObject.IsInstanceValid(hover)) hover.Visible = false; };
            // All pointer input on a living tile goes through OnTileInput with this tile's id.
            tile.GuiInput += (ev) => OnTileInput(id, ev);
        }

        /// <summary>
        /// A left press records a pending drag. Motion past DragSlopPx turns it into a drag and
        /// moves the drop marker. On release, an undragged press selects; a drag computes the gap
        /// under the pointer and reorders. A shift press starts a sweep instead, a double-click
        /// focuses the camera and a right press opens the sheet.
        /// </summary>
        private static void OnTileInput(string id, InputEvent ev)
        {
            try
            {
                if (ev is InputEventMouseButton mb)
                {
                    // Acts on the press only; the matching right release then falls through to the
                    // left-button check and is ignored.
                    if (mb.ButtonIndex == MouseButton.Right && mb.Pressed) { _openSheet?.Invoke(id); return; }
                    if (mb.ButtonIndex != MouseButton.Left) return;
                    if (mb.Pressed)
                    {
                        // Runs on every left press, before the double-click and shift cases are
                        // told apart.
                        Tutorials.Show("RankAndFile_ColonistBar");
                        // The first click of the pair already selected on its release. Clearing
                        // _dragId means the second release neither selects nor drops.
                        if (mb.DoubleClick) { _focus?.Invoke(id); _dragId = null; return; }
                        // The pressed pawn is selected at once, added to the current selection,
                        // and seeds the sweep set. The matching release only ends the sweep.
                        if (mb.ShiftPressed) { _sweep = new HashSet<string>(StringComparer.Ordinal) { id }; _select?.Invoke(id, true); _dragId = null; return; }
                        // Only records where the press started. Nothing counts as a drag until
                        // motion passes the slop distance.
                        _dragId = id; _dragging = false; _dragFrom = mb.GlobalPosition;
                        return;
                    }
                    // Ending a sweep skips the click and drop handling entirely.
                    if (_sweep != null) { Log.Info("[bar] sweep selected " + _sweep.Count + " pawn(s)"); _sweep = null; return; }
                    string dragged = _dragId; bool wasDragging = _dragging;
                    // The carried tile is restored to full opacity before the drag state is
                    // cleared.
                    if (dragged != null) SetDragDim(dragged, false);
                    _dragId = null; _dragging = false;
                    if (_marker != null && GodotObject.IsInstanceValid(_marker)) _marker.Visible = false;
                    if (dragged == null) return;
                    // A release with no drag is a plain click. It adds to the selection when shift
                    // is held at release time, otherwise it replaces it.
                    if (!wasDragging) { _select?.Invoke(id, mb.ShiftPressed); return; }
                    // The gap index uses the same numbering as ShowMarker. Drop is given the
                    // current order and a squad lookup that returns null for unknown ids.
                    int gap = GapAt(mb.GlobalPosition);
                    // The proposed order is compared element-wise with the current one before
                    // anything is stored.
                    List<string> next = ColonistBarOrder.Drop(_arranged, x => _squadOf.TryGetValue(x, out string sq) ? sq : null, dragged, gap);
                    Log.Info("[bar] drag: " + dragged + " → gap " + gap + " (" + (SameOrder(next) ? "no change" : "reordered") + ")");
                    if (!SameOrder(next))
                    {
                        // Ghost ids are removed first, so a ghost's slot never becomes part of
                        // CustomOrder, which persists and feeds Arrange on every Rebuild.
                        next.RemoveAll(_ghosts.ContainsKey);
                        CustomOrder = next;
                        // _dragging was cleared above, so this Rebuild is not stopped by the
                        // mid-drag guard. The null key forces a full build.
                        _shapeKey = null; Rebuild();
                    }
                    return;
                }
                if (ev is InputEventMouseMotion sweeping && _sweep != null)
                {
                    // order and rects are filled together, so the index from TileIndexAt maps back
                    // to the right id even when freed tiles are skipped.
                    List<string> order = new List<string>(_tiles.Count);
                    List<ColonistBarOrder.TileRect> rects = new List<ColonistBarOrder.TileRect>(_tiles.Count);
                    foreach ((string tid, Control tile) in _tiles)
                    {
                        if (tile == null || !GodotObject.IsInstanceValid(tile)) continue;
                        Rect2 g = tile.GetGlobalRect();
                        order.Add(tid); rects.Add(new ColonistBarOrder.TileRect { X = g.Position.X, Y = g.Position.Y, W = g.Size.X, H = g.Size.Y });
                    }
                    int under = ColonistBarOrder.TileIndexAt(rects, sweeping.GlobalPosition.X, sweeping.GlobalPosition.Y);
                    // HashSet.Add returns false for a tile already swept, so each pawn is selected
                    // at most once per sweep. Ghost tiles are passed over.
                    if (under >= 0 && !_ghosts.ContainsKey(order[under]) && _sweep.Add(order[under])) _select?.Invoke(order[under], true);
                    return;
                }
                if (ev is InputEventMouseMotion mm && _dragId != null)
                {
                    // The first motion past the slop distance dims the carried tile and logs the
                    // pickup.
                    if (!_dragging && mm.GlobalPosition.DistanceTo(_dragFrom) >= DragSlopPx)
                    { _dragging = true; SetDragDim(_dragId, true); Log.Info("[bar] drag: picked up " + _dragId); }
                    // While dragging, every motion moves the marker to the gap under the pointer.
                    if (_dragging) ShowMarker(GapAt(mm.GlobalPosition));
                }
            }
            catch (Exception e) { OnceWarn("input", "tile input failed: " + e.Message); }
        }

        // The tile being carried is dimmed.
        private static void SetDragDim(string id, bool dim)
        {
            // Fades the matching tile to 45% opacity while carried and back to full on release.
            foreach ((string tid, Control tile) in _tiles)
                if (tid == id && tile != null && GodotObject.IsInstanceValid(tile)) tile.Modulate = new Color(1, 1, 1, dim ? 0.45f : 1);
        }

        /// <summary>
        /// Differing lengths count as a change; otherwise each position is compared in turn.
        /// </summary>
        private static bool SameOrder(List<string> next)
        {
            if (next.Count != _arranged.Count) return false;
            for (int i = 0; i < next.Count; i++) if (next[i] != _arranged[i]) return false;
            return true;
        }

        /// <summary>
        /// Global rectangles of every still-valid tile, in _tiles order. GapIndex's result counts
        /// positions in this list, so ShowMarker and the drop agree.
        /// </summary>
        private static List<ColonistBarOrder.TileRect> Rects()
        {
            List<ColonistBarOrder.TileRect> rs = new List<ColonistBarOrder.TileRect>(_tiles.Count);
            foreach (var (_, tile) in _tiles)
            {
                if (tile == null || !GodotObject.IsInstanceValid(tile)) continue;
                Rect2 g = tile.GetGlobalRect();
                rs.Add(new ColonistBarOrder.TileRect { X = g.Position.X, Y = g.Position.Y, W = g.Size.X, H = g.Size.Y });
            }
            return rs;
        }

        /// <summary>
        /// Recomputes the rectangles on each call, so the gap stays correct even after the flow
        /// lays tiles out again.
        /// </summary>
        private static int GapAt(Vector2 p) => ColonistBarOrder.GapIndex(Rects(), p.X, p.Y);

        /// <summary>
        /// A gap before tile i puts the 2 px marker half a spacing left of that tile. A gap past
        /// the end puts it half a spacing right of the last tile.
        /// </summary>
        private static void ShowMarker(int gap)
        {
            if (_marker == null || !GodotObject.IsInstanceValid(_marker)) return;
            List<ColonistBarOrder.TileRect> rs = Rects();
            if (rs.Count == 0) { _marker.Visible = false; return; }
            ColonistBarOrder.TileRect at = gap < rs.Count ? rs[gap] : rs[rs.Count - 1];
            // With Spacing 4 and a gap before a tile at x = 200, the marker spans 197 to 199. That
            // is centred on the 196–200 gap.
            float x = gap < rs.Count ? (float)at.X - Spacing / 2f - 1f : (float)(at.X + at.W) + Spacing / 2f - 1f;
            _marker.Position = new Vector2(x, (float)at.Y);
            _marker.Size = new Vector2(2, (float)at.H);
            _marker.Visible = true;
        }

        // ---------------------------------------------------------------- pawn accessors

        /// <summary>The pawn's current mood state.</summary>
        private static MoodState MoodNow(Human h)
        {
            // The current mood and work speed modifier are handed to ColonistBarOrder.MoodOf. A
            // null pawn, a null mood or any exception gives Unknown.
            if (h == null) return MoodState.Unknown;
            try
            {
                var m = h.Mood;
                return m == null ? MoodState.Unknown : ColonistBarOrder.MoodOf(m.CurrentMood, m.WorkSpeedModifier);
            }
            catch { return MoodState.Unknown; }
        }

        /// <summary>
        /// Null when health is not the complex kind or the read throws. Callers treat null as
        /// having no per-part health detail.
        /// </summary>
        private static ComplexHealthTracker Complex(Human h)
        { try { return h.Health as ComplexHealthTracker; } catch { return null; } }
        /// <summary>
        /// With complex health, any injury at all counts as injured. Otherwise a health ratio below
        /// 0.999 does.
        /// </summary>
        private static bool Injured(Human h)
        {
            try
            {
                ComplexHealthTracker ck = Complex(h);
                // The loop returns on its first element, so it only tests whether the collection
                // is empty.
                if (ck != null) { foreach (Injury _ in ck.AllInjuries) return true; return false; }
                return h.Health != null && h.Health.HealthRatio < 0.999f;
            }
            catch { return false; }

        }
        private static bool Bleeding(Human h) { try { ComplexHealthTracker c = Complex(h); return c != null && c.BleedRate > 0f; } catch { return false; } }
        private static bool SafeDrafted(Human h) { try { CombatSettings c = h.Combat; return c != null && c.IsDrafted; } catch { return false; } }
        /// <summary>
        /// IsDeadOrDowned reads true for dead pawns as well; an exception reads as false.
        /// </summary>
        private static bool SafeDowned(Human h) { try { return h.IsDeadOrDowned; } catch { return false; } }

        /// <summary>Registers a visibility check and counts it, so the perf file can show how many are wired per tile.</summary>
        private static void Live(Control c, Func<bool> visible)
        {
            // Every status overlay starts hidden here. The wrapper given to WidgetMaker times each
            // check, counts it and turns an exception into hidden.
            if (c == null) return;
            c.Visible = false;
            _liveCount++;
            WidgetMaker.AddVisibilityControl(c, () =>
            {
                long t0 = Stopwatch.GetTimestamp();
                // The finally block runs on both return and throw, so every call is counted and
                // timed.
                try { return visible(); }
                catch { return false; }
                finally { _liveTicks += Stopwatch.GetTimestamp() - t0; _liveCalls++; }
            });
        }

        /// <summary>One line for the perf file: how long the live checks took over the last N frames, and how many are wired.</summary>
        internal static string PerfReport()
        {
            // Each read resets the counters, so a report covers the frames since the previous
            // call. For example, 600 frames with 120,000 checks taking 30 ms in total gives 200
            // checks/frame and 0.050 ms/frame.
            long frames = (long)Godot.Engine.GetProcessFrames() - _perfFrame0;
            double ms = _liveTicks * 1000.0 / Stopwatch.Frequency;
            // liveNodes reads 0 without a canvas, because _liveCount is only reset at the next
            // Build.
            string line = "bar=" + (DevDisabled || _canvas == null ? "off" : "on") + " liveNodes=" + (_canvas == null ? 0 : _liveCount)
                + " frames=" + frames + " checks/frame=" + (frames > 0 ? (_liveCalls / (double)frames).ToString("0") : "?")
                + " checkMs/frame=" + (frames > 0 ? (ms / frames).ToString("0.000") : "?");
            _liveTicks = 0; _liveCalls = 0; _perfFrame0 = (long)Godot.Engine.GetProcessFrames();
            return line;
        }

        // ---------------------------------------------------------------- draw helpers

        private static StyleBoxFlat Box(Color bg, Color edge, int border, int radius)
        {
            // Content margins are zero, so children such as portraits reach the panel's edges.
            StyleBoxFlat s = new StyleBoxFlat { BgColor = bg, BorderColor = edge };
            s.SetBorderWidthAll(border); s.SetCornerRadiusAll(0); s.ContentMarginTop = s.ContentMarginBottom = s.ContentMarginLeft = s.ContentMarginRight = 0;
            return s;
        }

        private static Panel Overlay(Control parent, string name, float l = 0, float t = 0, float r = 0, float b = 0)
        {
            // The panel ignores the mouse, so overlays never take clicks from the tile beneath.
            // Insets are positive distances from each edge.
            Panel p = new Panel { Name = name, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            p.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
            parent.AddChild(p);
            p.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
            p.OffsetLeft = l; p.OffsetTop = t; p.OffsetRight = -r; p.OffsetBottom = -b;
            return p;
        }

        private static ColorRect Fill(Color c, float l = 0, float t = 0, float r = 0, float b = 0)
        {
            // Same inset rules as Overlay, but the rect is not parented here; the caller adds it.
            ColorRect f = new ColorRect { Color = c, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            f.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
            f.OffsetLeft = l; f.OffsetTop = t; f.OffsetRight = -r; f.OffsetBottom = -b;
            return f;
        }

        /// <summary>A fixed-size rect pinned to the centre of its parent.</summary>
        private static ColorRect Centered(Color c, float w, float h)
        {
            // The Center preset with offsets of half the size on each side gives a w by h rect
            // centred in its parent. Two of these cross to form the downed mark.
            ColorRect rect = new ColorRect { Color = c, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            rect.SetAnchorsPreset(Godot.Control.LayoutPreset.Center);
            rect.OffsetLeft = -w / 2f; rect.OffsetRight = w / 2f;
            rect.OffsetTop = -h / 2f; rect.OffsetBottom = h / 2f;
            return rect;
        }

        /// <summary>A bar pinned to the bottom edge.</summary>
        private static ColorRect Strip(Control parent, Color c, float height)
        {
            ColorRect s = new ColorRect { Color = c, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            parent.AddChild(s);
            s.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomWide);
            // Inset 2 px from each side and lifted 1 px off the bottom, matching the health
            // track's side insets.
            s.OffsetLeft = 2; s.OffsetRight = -2;
            s.OffsetTop = -height - 1; s.OffsetBottom = -1;
            return s;
        }

        private static Panel Dot(Control parent, Color c, float d)
        {

            Panel p = new Panel { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            // Returns the dot pinned 3 px in from the top-left corner. Its style takes the dot
            // colour as fill with a faint dark 1 px edge.
            p.AddThemeStyleboxOverride("panel", Box(c, new Color(0, 0, 0, 0.6f), 1, (int)Math.Ceiling(d / 2f)));
            parent.AddChild(p);
            p.SetAnchorsPreset(Godot.Control.LayoutPreset.TopLeft);   // the pip sits in the tile's top-left corner
            p.OffsetLeft = 3; p.OffsetTop = 3; p.OffsetRight = 3 + d; p.OffsetBottom = 3 + d;
            return p;
        }

        /// <summary>Refreshes only the tile tooltips when nothing structural changed, and redraws
        /// a few portraits whose kit has changed since they were drawn.</summary>
        private static void RefreshTooltips(Dictionary<string, ColonistFact> byId)
        {
            // Runs instead of a rebuild when the shape key is unchanged. Tooltips update for every
            // tile that still has a fact, however many portraits were redrawn.
            int redrawn = 0;
            foreach ((string id, Control tile) in _tiles)
            {
                if (tile == null || !GodotObject.IsInstanceValid(tile) || !byId.TryGetValue(id, out ColonistFact f)) continue;
                tile.TooltipText = Tooltip(f);
                // Once the per-pass limit is reached, or portraits are off, the remaining tiles
                // only get tooltips.
                if (redrawn >= PortraitRedrawsPerPass || !PortraitsEnabled) continue;
                Human pawn = ResolveCached(id);
                string look = LookOf(pawn);
                if (pawn == null || look == null || !_look.TryGetValue(id, out string was) || was == look) continue;
                // The look is stored before the redraw, so a redraw that fails is not retried
                // until the kit changes again.
                _look[id] = look; RedrawPortrait(id, f, tile); redrawn++;
            }
        }

        /// <summary>
        /// Detaches each old tile's portrait into the bank, keyed by id along with the look it was
        /// drawn for. It only takes from tiles already at the new size, because a portrait's
        /// viewport is sized to its tile. Tiles with no recorded look give up nothing. Leftovers
        /// from an earlier bank are freed first.
        /// </summary>
        private static void HarvestPortraits(int newSize)
        {
            FreeHarvest();
            _adopted = 0;
            foreach (var (id, tile) in _tiles)
                if (tile != null && GodotObject.IsInstanceValid(tile) && (int)tile.CustomMinimumSize.X == newSize)
                    foreach (Node c in tile.GetChildren(false))
                        if (c is SubViewportContainer svc && _look.TryGetValue(id, out string look))
                        {
                            tile.RemoveChild(svc);
                            // Only the first SubViewportContainer child of a tile is taken.
                            _harvest[id] = (svc, look); break; }
            _harvestSize = newSize;
            // Cleared so the new tiles set it afresh as they adopt or build portraits.
            _look.Clear();
        }

        /// <summary>Re-home a banked portrait into <paramref name="tile"/> as its first child,
        /// stamps _look for it and counts it. Returns false when nothing of the right look was banked.
        /// <paramref name="anyLook"/> takes the banked portrait whatever its look.</summary>
        private static bool AdoptPortrait(string id, string look, Control tile, bool anyLook = false)
        {
            // Fails when nothing is banked for this id or the banked node has already been freed.
            if (!_harvest.TryGetValue(id, out var h) || !GodotObject.IsInstanceValid(h.portrait)) return false;
            // Ghost tiles pass anyLook and keep whatever was last drawn. Living tiles need an
            // exact match, and a null look never matches.
            if (anyLook) look = h.look; else if (look == null || h.look != look) return false;
            _harvest.Remove(id);
            tile.AddChild(h.portrait);
            tile.MoveChild(h.portrait, 0);   // behind the tile's other children
            _look[id] = look;
            _adopted++;
            return true;
        }

        /// <summary>Whatever a rebuild did not adopt this time.</summary>
        private static void FreeHarvest()
        {
            // Queues every banked portrait for freeing and empties the bank. Build calls it after
            // all tiles have had their chance to adopt. HarvestPortraits calls it first, so
            // portraits left by a build that returned early are not kept.
            foreach (var pairs in _harvest)
                try { if (GodotObject.IsInstanceValid(pairs.Value.portrait)) pairs.Value.portrait.QueueFree(); }
                catch { }
            _harvest.Clear();
        }

        // ---------------------------------------------------------------- ghost tiles (dead humans)
        // A pawn that dies keeps a ghost tile for 30 s.
        /// <returns>The bar's full member list, the living and any ghosts at their old places.</returns>
        private static List<string> UpdateGhosts(List<string> living, Dictionary<string, ColonistFact> byId)
        {
            // Engine milliseconds since start. A ghost born at 100000 ms expires on the first
            // Rebuild after 130000 ms, or sooner if its id is living again.
            ulong now = Godot.Time.GetTicksMsec();

            // Anyone the last build drew that has since LEFT the living set and whose pawn now
            // reads dead goes into ghost mode, remembering where they stood.
            foreach (string id in ColonistBarOrder.Departed(_arranged, byId.Keys))
            {
                // An id already ghosted keeps its first birth time, so finding it again does not
                // restart the 30 s.
                if (_ghosts.ContainsKey(id)) continue;
                // Only a pawn still reachable through the previous build's weak reference, and
                // reading dead, becomes a ghost. A pawn that left alive, or whose object has been
                // collected, just vanishes from the bar.
                if (!_tileHuman.TryGetValue(id, out var r) || !r.TryGetTarget(out Human h) || h == null || !SafeDead(h)) continue;
                if (!_lastFacts.TryGetValue(id, out ColonistFact last)) continue;
                last.Dead = true;
                // Index is the pawn's place in the previous arranged order. WithGhosts uses it to
                // put the ghost tile back where it stood.
                _ghosts[id] = new Ghost { Fact = last, PawnRef = new WeakReference<Human>(h), Index = _arranged.IndexOf(id), BornMs = now };
                Log.Info("[bar] " + (last.Name ?? id) + " died — ghost tile for 30 s");
            }

            // Expire after 30 s, or as soon as the pawn is back among the living.
            foreach (string id in new List<string>(_ghosts.Keys))
                if (byId.ContainsKey(id) || now - _ghosts[id].BornMs > 30000UL) _ghosts.Remove(id);

            // Only living facts are remembered here, before ghost facts are added to byId. So the
            // next death check and the card name see just the last living set.
            _lastFacts.Clear();
            foreach (var p in byId) _lastFacts[p.Key] = p.Value;

            List<KeyValuePair<string, int>> ghosts = new List<KeyValuePair<string, int>>(_ghosts.Count);
            // Ghost facts go into byId so the key loop and Build can index every id in the merged
            // order.
            foreach (var g in _ghosts) { ghosts.Add(new KeyValuePair<string, int>(g.Key, g.Value.Index)); byId[g.Key] = g.Value.Fact; }
            return ColonistBarOrder.WithGhosts(living, ghosts);
        }

        /// <summary>
        /// Unlike SafeDowned, this reads true only for death.
        /// </summary>
        private static bool SafeDead(Human h)
        { try { return h.Health != null && h.Health.IsDead; } catch { return false; } }

        /// <summary>
        /// Keeps the cell shape of a living tile: an empty spacer the card tab's height keeps rows
        /// aligned. The last portrait is dimmed by a dark wash and crossed by a slash. The ghost
        /// gets no live checks and its own input handler.
        /// </summary>
        private static void BuildGhostTile(ColonistFact f, int size)
        {
            string id = f.AgentId;
            Panel tile = new Panel { Name = "Bar Ghost " + id, CustomMinimumSize = new Vector2(size, size), ClipContents = true, MouseFilter = Godot.Control.MouseFilterEnum.Stop, TooltipText = Tooltip(f) };
            tile.AddThemeStyleboxOverride("panel", Box(TileBg, TileEdge, 1, 3));

            Node cell = NewCell();
            cell.AddChild(tile);
            // Stands in for the card tab, so ghost cells are exactly as tall as living ones.
            cell.AddChild(new Control { CustomMinimumSize = new Vector2(size, TabH(size)), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            _tiles.Add((id, tile));

            // The last portrait drawn, whatever kit it showed.
            AdoptPortrait(id, null, tile, anyLook: true);

            tile.AddChild(Fill(new Color(0.09f, 0.09f, 0.11f, 0.58f)));
            // A pale diagonal slash across the tile.
            float len = size * 1.35f, thick = Math.Max(2f, size / 15f);
            // The slash is 1.35 tiles long, just under the tile diagonal of about 1.41, and at
            // least 2 px thick. A 48 px tile gives a 64.8 by 3.2 px slash. ClipContents on the
            // tile trims anything drawn outside it.
            ColorRect slash = new ColorRect { Color = new Color(0.82f, 0.82f, 0.85f, 0.9f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            tile.AddChild(slash);
            slash.Size = new Vector2(len, thick);
            slash.Position = new Vector2(size / 2f - len / 2f, size / 2f - thick / 2f);
            // Pivot at the rect's centre, placed at the tile's centre, so the -45° turn happens
            // about the middle of the tile.
            slash.PivotOffset = new Vector2(len / 2f, thick / 2f);
            slash.Rotation = -Mathf.Pi / 4f;
            // Ghost tiles do not take part in dragging or sweeps.
            tile.GuiInput += (ev) => OnGhostInput(id, ev);
        }

        /// <summary>
        /// Reacts only to presses, and only while the id is still a ghost. A left press moves the
        /// camera to the corpse if one is reachable, otherwise to the pawn's last position, and
        /// does nothing once the pawn object has been collected.
        /// </summary>
        private static void OnGhostInput(string id, InputEvent ev)
        {
            try
            {
                InputEventMouseButton mb = ev as InputEventMouseButton;
                if (mb == null || !mb.Pressed) return;
                Ghost g;
                if (!_ghosts.TryGetValue(id, out g)) return;
                // Removing the ghost and forcing a rebuild takes its tile off the bar at once,
                // without waiting for the 30 s.
                if (mb.ButtonIndex == MouseButton.Right) { _ghosts.Remove(id); _shapeKey = null; Rebuild(); return; }   // dismiss it
                if (mb.ButtonIndex != MouseButton.Left || g.Pawn == null) return;
                Godot.Vector3 p = g.Pawn.PositionWorld;
                // A failure reading the corpse keeps the pawn's own position.
                try { if (g.Pawn.Corpse != null) p = g.Pawn.Corpse.PositionWorld; } catch { }     // just the body
                CameraManager.OverridePositionAndRotation(p, null, null, false);   // find where they went
            }
            catch (Exception e) { OnceWarn("ghost", "ghost tile input failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- options
        private static string OptionsPath()
        {
            // Saved under the user data directory; null if that cannot be resolved.
            try { return System.IO.Path.Combine(OS.GetUserDataDir(), "RankAndFile", "colonistbar.cfg"); }
            catch { return null; }
        }

        private static void LoadOptions()
        {
            try
            {
                string path = OptionsPath();
                // A missing path or file passes null to Parse. A read or parse exception falls
                // back to a fresh default options object.
                Opts = ColonistBarOptions.Parse(path != null && System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null);
                Log.Info("[bar] options: " + Opts.Serialize().Replace("\n", " ").Trim() + " (" + (path ?? "no path") + ")");
            }
            catch (Exception e)
            {
                Opts = new ColonistBarOptions();
                Log.Warn("[bar] options unreadable, using defaults: " + e.Message);
            }
        }

        private static void SaveOptions()
        {
            try
            {
                string path = OptionsPath();
                if (path == null) return;
                // Creates the folder first, so the first save works on a clean profile; failures
                // are only logged.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, Opts.Serialize());
            }
            catch (Exception e) { Log.Warn("[bar] options not saved: " + e.Message); }
        }

        /// <summary>
        /// Saves and forces a rebuild, so the bar switches between the hidden stub and the full
        /// strip at once.
        /// </summary>
        internal static void ToggleHidden()
        {
            Opts.Hidden = !Opts.Hidden;
            SaveOptions();
            Log.Info("[bar] " + (Opts.Hidden ? "hidden" : "shown"));
            _shapeKey = null;
            Rebuild();
        }

        /// <summary>
        /// Called right after Drop. It makes a fresh canvas holding only a 32 px options button
        /// near the middle of the screen, at the bar's top.
        /// </summary>
        private static void BuildHiddenStub()
        {
            Node host = GameUI.Instance;
            if (host == null) return;
            _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileColonistBar" };
            host.AddChild(_canvas);
            float w = 16f;
            // The hidden-state tooltip and menu label come from Opts.Hidden being true at this
            // point.
            BuildOptionsButton(ScreenWidth() / 2f - w / 2f, BarTopY, 32);
            Log.Info("[bar] built — hidden (only the options button; Ctrl+Tab shows the bar)");
        }

        /// <summary>
        /// Does nothing without a canvas. Its input opens the options menu under the button's
        /// global rect.
        /// </summary>
        private static void BuildOptionsButton(float x, float y, int size)
        {
            if (_canvas == null) return;
            // At least 14 px wide, otherwise 38% of the tile size. A 48 px strip gives an 18.24 px
            // button.
            float w = Math.Max(14f, size * 0.38f);
            Panel btn = new Panel
            {
                Name = "Bar Options",
                MouseFilter = Godot.Control.MouseFilterEnum.Stop,
                TooltipText = "Colonist bar options" + (Opts.Hidden ? " — the bar is hidden (Ctrl+Tab)" : "")
            };
            btn.AddThemeStyleboxOverride("panel", Box(TileBg, TileEdge, 1, 3));
            _canvas.AddChild(btn);
            btn.Position = new Vector2(x, y);
            btn.Size = new Vector2(w, size);
            // Three stacked dots.
            float dot = Math.Max(3f, size / 12f);
            for (int i = 0; i < 3; i++)
            {
                ColorRect d = new ColorRect { Color = new Color(0.8f, 0.82f, 0.86f, 1f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                btn.AddChild(d);
                d.Size = new Vector2(dot, dot);
                // Dots sit at (i - 1) * 2 dot heights from the vertical centre. With 48 px tiles
                // the dot is 4 px and the three are 8 px apart.
                d.Position = new Vector2(w / 2f - dot / 2f, size / 2f - dot / 2f + (i - 1) * (dot * 2f));
            }
            // The button rests at 55% opacity and goes fully opaque under the pointer.
            btn.Modulate = new Color(1, 1, 1, 0.55f);
            btn.MouseEntered += () => { if (GodotObject.IsInstanceValid(btn)) btn.Modulate = Colors.White; };
            btn.MouseExited += () => { if (GodotObject.IsInstanceValid(btn)) btn.Modulate = new Color(1, 1, 1, 0.55f); };
            btn.GuiInput += (ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) ShowOptionsMenu(btn.GetGlobalRect());
            };
        }

        /// <summary>
        /// Builds a new PopupMenu on every open and frees it when hidden, so the checks always
        /// reflect current options. Tile sizes are radio items with ids OptTileBase + px; toggles
        /// are check items.
        /// </summary>
        private static void ShowOptionsMenu(Rect2 anchor)
        {
            try
            {
                Node host = GameUI.Instance;
                if (host == null) return;
                PopupMenu menu = new PopupMenu { Name = "RankAndFile Bar Options" };
                host.AddChild(menu);
                MilStyle.LoadFonts();
                menu.Theme = MilStyle.SharedTheme;
                menu.AddThemeStyleboxOverride("panel", MilStyle.Panel(8));
                menu.AddThemeStyleboxOverride("hover", MilStyle.Flat(new Color(MilStyle.Ink, 0.08f), new Color(0, 0, 0, 0), 0));
                if (MilStyle.Text != null) menu.AddThemeFontOverride("font", MilStyle.Text);
                if (MilStyle.CapsFont != null) menu.AddThemeFontOverride("font_separator", MilStyle.CapsFont);
                menu.AddThemeFontSizeOverride("font_size", 15);
                menu.AddThemeFontSizeOverride("font_separator_size", 12);
                menu.AddThemeColorOverride("font_color", MilStyle.Ink);
                menu.AddThemeColorOverride("font_hover_color", MilStyle.Ink);
                menu.AddThemeColorOverride("font_separator_color", MilStyle.Dim);

                // Adds a check item and sets its state by looking up its index from the id.
                void Check(string label, int id, bool on)
                {
                    menu.AddCheckItem(label, id);
                    menu.SetItemChecked(menu.GetItemIndex(id), on);
                }

                menu.AddSeparator("TILE SIZE");
                foreach (int px in ColonistBarOptions.TileChoices)
                {
                    // A choice of 0 is labelled Auto; only the choice equal to TileOverride is
                    // checked.
                    menu.AddRadioCheckItem(px == 0 ? "Auto (by colony size)" : px + " px", OptTileBase + px);
                    menu.SetItemChecked(menu.GetItemIndex(OptTileBase + px), Opts.TileOverride == px);
                }
                menu.AddSeparator("SHOW");
                Check("Health bar", OptHealth, Opts.ShowHealth);
                Check("Bleeding strip", OptInjury, Opts.ShowInjury);
                Check("Mood-break dot", OptMood, Opts.ShowMood);
                Check("Rank pips", OptRank, Opts.ShowRank);
                menu.AddSeparator("COLOURS");
                Check("Colour-blind palette", OptPalette, Opts.Colourblind);
                menu.AddSeparator("");
                menu.AddItem("Squad panel…", OptSquads);
                menu.AddItem(Opts.Hidden ? "Show the bar   (Ctrl+Tab)" : "Hide the bar   (Ctrl+Tab)", OptHide);
                // The menu reports ids as long; OnOption takes them as int.
                menu.IdPressed += (long id) => OnOption((int)id);
                menu.PopupHide += () => { if (GodotObject.IsInstanceValid(menu)) menu.QueueFree(); };
                // Opens 4 px below the button's bottom edge.
                menu.Position = new Vector2I((int)anchor.Position.X, (int)(anchor.Position.Y + anchor.Size.Y + 4f));
                menu.Popup();
            }
            catch (Exception e) { OnceWarn("optmenu", "options menu failed: " + e.Message); }
        }

        /// <summary>
        /// The squad item opens the panel on a 10 ms timer and returns without saving or
        /// rebuilding. Every other id updates Opts, saves, and schedules a forced rebuild on a 10
        /// ms timer outside the menu's signal; if scheduling throws, it rebuilds at once.
        /// </summary>
        private static void OnOption(int id)
        {
            // Tile ids are checked before the single-digit ids, which works because every tile id
            // is at least OptTileBase.
            if (id == OptSquads) { try { GameUI.Instance.GetTree().CreateTimer(0.01, true, false, false).Timeout += () => OpenSquads?.Invoke(); } catch { } return; }
            else if (id >= OptTileBase) Opts.TileOverride = id - OptTileBase;
            else if (id == OptHealth) Opts.ShowHealth = !Opts.ShowHealth;
            else if (id == OptInjury) Opts.ShowInjury = !Opts.ShowInjury;
            else if (id == OptMood) Opts.ShowMood = !Opts.ShowMood;
            else if (id == OptRank) Opts.ShowRank = !Opts.ShowRank;
            else if (id == OptPalette) Opts.Colourblind = !Opts.Colourblind;
            else if (id == OptHide) Opts.Hidden = !Opts.Hidden;
            SaveOptions();
            Log.Info("[bar] option " + id + " → " + Opts.Serialize().Replace("\n", " ").Trim());
            // Clearing the key inside the timer keeps a Rebuild in between from storing a key that
            // would skip this one.
            try { GameUI.Instance.GetTree().CreateTimer(0.01, true, false, false).Timeout += () => { _shapeKey = null; Rebuild(); }; }
            catch { _shapeKey = null; Rebuild(); }
        }

        /// <summary>
        /// Shows one line of text centred under the bar, replacing any earlier flash. It stays 2.2
        /// s, fades over 0.6 s, then frees itself.
        /// </summary>
        internal static void Flash(string text)
        {
            try
            {
                GameUI ui = GameUI.Instance;
                if (ui == null) return;
                if (_flashLayer == null || !GodotObject.IsInstanceValid(_flashLayer))
                { _flashLayer = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileBarFlash" }; ui.AddChild(_flashLayer); }
                // Earlier flash boxes are queued for freeing, so only the newest is visible.
                foreach (Node c in _flashLayer.GetChildren(false)) c.QueueFree();

                PanelContainer box = new PanelContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                StyleBoxFlat bg = MilStyle.Flat(new Color(0.035f, 0.04f, 0.045f, 0.94f), MilStyle.Steel, 1);
                bg.ContentMarginLeft = bg.ContentMarginRight = 12; bg.ContentMarginTop = bg.ContentMarginBottom = 4;
                box.AddThemeStyleboxOverride("panel", bg);
                Label label = MilStyle.Caps(text, MilStyle.Ink, 13);
                box.AddChild(label);
                _flashLayer.AddChild(box);

                // Uses the bar root's height, or 48 px without one, plus 8 px above and below. A
                // 60 px root puts the message 76 px down.
                float stripH = 8 + (_root != null && GodotObject.IsInstanceValid(_root) ? _root.Size.Y : 48f) + 8;
                // Resizes to the label first, so centring uses the real width.
                box.ResetSize();
                box.Position = new Vector2(ScreenWidth() / 2f - box.Size.X / 2f, stripH);

                // The tween belongs to the box, so freeing the box early ends it too.
                Godot.Tween t = box.CreateTween();
                t.TweenInterval(2.2);
                t.TweenProperty(box, "modulate:a", 0f, 0.6);
                t.TweenCallback(Callable.From(() => { if (GodotObject.IsInstanceValid(box)) box.QueueFree(); }));
                Log.Info("[bar] flash: " + text);
            }
            catch (Exception e) { OnceWarn("flash", "bar message failed: " + e.Message); }
        }

        private static bool InMental(Human h) { try { return h.Mental != null && h.Mental.InMentalState; } catch { return false; } }

        /// <summary>A pawn's current mental state label, falling back to its dec name; null outside one.</summary>
        private static string MentalLabel(Human h)
        {
            try
            {
                // The label is preferred; a state with an empty label falls back to its name.
                var s = h.Mental?.State;
                return s == null ? null : (string.IsNullOrEmpty(s.Label) ? s.DecName : s.Label);
            }
            catch { return null; }
        }

        /// <summary>What the pawn is doing: fighting (shooting, recently shot, drafted on a live target,
        /// or on a fight task), sleeping, idle or none.</summary>
        private static Activity ActivityNow(Human h)
        {
            try
            {
                if (h == null) return Activity.None;
                Task task = h.ActiveTask;
                ulong now = Godot.Time.GetTicksMsec();
                bool shooting = h.Attack != null && h.Attack.IsAttacking;
                // Each observed attack stores the time in a weak table keyed by the pawn, so the
                // entry goes away with the pawn.
                if (shooting) _lastShot.AddOrUpdate(h, new StrongBox<ulong>(now));
                // A shot seen at 10000 ms keeps the pawn engaged until just before 14000 ms.
                bool engaged = _lastShot.TryGetValue(h, out StrongBox<ulong> last) && now - last.Value < EngagedHoldMs;
                bool targeting = false;
                // Counts as targeting only when drafted with a living, non-downed agent as the
                // attack target.
                try { targeting = h.Combat != null && h.Combat.IsDrafted && h.Combat.AttackTarget is Agent target && !target.IsDeadOrDowned; } catch { }
                // Any combat signal or a fight or melee task counts as fighting. The sleep and
                // idle flags go with it for ActivityOf to resolve.
                return ColonistBarOrder.ActivityOf(shooting | engaged | targeting || task is TaskFight || task is TaskMeleeAttack, task is TaskSleep, task is TaskIdle);
            }
            catch { return Activity.None; }
        }

        /// <summary>
        /// A sixth of the tile, at least 6 px: 48 gives 8, and 30 gives 6.
        /// </summary>
        private static int TabH(int size) => Math.Max(6, size / 6);

        /// <summary>
        /// Each tile sits in a vertical cell with 1 px between the tile and its tab. _flow must
        /// exist already.
        /// </summary>
        private static Control NewCell()
        {
            VBoxContainer cell = new VBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            // The 1 px here is the 1f that Build adds per row to the strip height.
            cell.AddThemeConstantOverride("separation", 1);
            _flow.AddChild(cell);
            return cell;
        }

        // ---------------------------------------------------------------- card tab and card
        private static void BuildCardTab(Control cell, string id, int size)
        {
            // The tab toggles this pawn's card. Its stylebox is kept in sb so hover handlers
            // recolour it in place. ToggleCard rebuilds the bar, so every tab is recreated with
            // the right open state.
            int tabH = TabH(size);
            Panel tab = new Panel
            {
                Name = "Bar Card Tab " + id,
                CustomMinimumSize = new Vector2(size, tabH),
                MouseFilter = Godot.Control.MouseFilterEnum.Stop,
                TooltipText = "Kit and tactical overview"
            };
            StyleBoxFlat sb = Box(new Color(0.13f, 0.15f, 0.18f, 0.92f), TileEdge, 1, 2);
            tab.AddThemeStyleboxOverride("panel", sb);
            cell.AddChild(tab);

            // A small downward triangle, shown on hover and while this pawn's card is open.
            float triW = Math.Max(5f, tabH * 1.1f), triH = Math.Max(3f, tabH * 0.5f);
            // A downward triangle centred in the tab, at least 5 by 3 px. An 8 px tab gives 8.8 by
            // 4 px.
            Polygon2D tri = new Polygon2D
            {
                Polygon = new[]
                {
                    new Vector2(size / 2f - triW / 2f, tabH / 2f - triH / 2f),
                    new Vector2(size / 2f + triW / 2f, tabH / 2f - triH / 2f),
                    new Vector2(size / 2f, tabH / 2f + triH / 2f)
                },
                Color = new Color(0.75f, 0.78f, 0.84f, 1f)
            };
            tab.AddChild(tri);
            // Visible from the start only on the open pawn's tab.
            tri.Visible = _cardId == id;
            tab.MouseEntered += () =>
            {
                if (!GodotObject.IsInstanceValid(tab)) return;
                sb.BgColor = new Color(0.22f, 0.25f, 0.3f, 0.95f);
                tri.Visible = true;
            };
            tab.MouseExited += () =>
            {
                if (!GodotObject.IsInstanceValid(tab)) return;
                // On leave, the open pawn's tab keeps its highlight and triangle; other tabs fall
                // back to the plain fill.
                sb.BgColor = _cardId == id ? CardOpenTab : new Color(0.13f, 0.15f, 0.18f, 0.92f);
                tri.Visible = _cardId == id;
            };
            // Applies the open highlight at build time, before any hover event has fired.
            if (_cardId == id) sb.BgColor = CardOpenTab;
            tab.GuiInput += (ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) ToggleCard(id);
            };
        }

        /// <summary>
        /// Toggling the open pawn closes the card; any other id moves the card to that pawn. Either
        /// way the bar rebuilds, so tab highlights follow _cardId.
        /// </summary>
        internal static void ToggleCard(string id)
        {
            // CloseCard runs its own rebuild.
            if (_cardId == id) { CloseCard(); return; }
            _cardId = id;
            OpenCard();
            _shapeKey = null;
            Rebuild();
        }

        internal static bool CardOpen => _cardId != null;

        internal static void CloseCardPublic() => CloseCard();

        /// <summary>
        /// _cardId is cleared before the rebuild, so Build does not schedule PlaceCard for a card
        /// that is gone.
        /// </summary>
        private static void CloseCard()
        {
            _cardId = null;
            try { if (_card != null && GodotObject.IsInstanceValid(_card)) _card.QueueFree(); } catch { }
            _card = null;
            _shapeKey = null;
            Rebuild();
        }

        /// <summary>
        /// Reuses the card layer and replaces any existing card. Nulling _cardBody makes FillCard
        /// build the frame fresh.
        /// </summary>
        private static void OpenCard()
        {
            Node host = GameUI.Instance;
            if (host == null) return;
            if (_cardLayer == null || !GodotObject.IsInstanceValid(_cardLayer))
            {
                _cardLayer = new CanvasLayer { Layer = LayerNum, Name = "RankAndFilePawnCard" };
                host.AddChild(_cardLayer);
            }
            // Only one card exists at a time; the old one is queued for freeing before the new one
            // is made.
            try { if (_card != null && GodotObject.IsInstanceValid(_card)) _card.QueueFree(); } catch { }
            _card = new PanelContainer { Name = "Pawn Card", MouseFilter = Godot.Control.MouseFilterEnum.Stop };
            _cardBody = null;
            _card.AddThemeStyleboxOverride("panel", CardBox());
            _cardLayer.AddChild(_card);
            FillCard();
            // Refresh twice a second, but not while the player is reading a tooltip in it.
            Godot.Timer refresh = new Godot.Timer { WaitTime = 0.5, Autostart = true };
            _card.AddChild(refresh);
            // The timer is a child of the card, so it stops when the card is freed. BuildCardFrame
            // keeps Timer children when it clears the card.
            refresh.Timeout += () =>
            {
                // A refresh is skipped while the hovered control has a tooltip.
                if (_card != null && GodotObject.IsInstanceValid(_card) && !HoveringTooltipIn(_card)) FillCard();
            };
        }

        /// <summary>
        /// Takes the hovered control from the root's viewport. It returns true if that control or
        /// any of its next four ancestors has tooltip text.
        /// </summary>
        internal static bool HoveringTooltipIn(Control root)
        {
            try
            {
                Control c = root?.GetViewport()?.GuiGetHoveredControl();
                // At most five controls are checked, counting the hovered one.
                for (int i = 0; c != null && i < 5; i++, c = c.GetParent() as Control)
                    if (!string.IsNullOrEmpty(c.TooltipText)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only the first style the card gets. BuildCardFrame swaps in CardShell when the frame is
        /// built.
        /// </summary>
        private static StyleBoxFlat CardBox()
        {
            StyleBoxFlat s = Box(new Color(0.06f, 0.07f, 0.09f, 0.96f), new Color(0.3f, 0.34f, 0.4f, 0.95f), 1, 4);
            s.ContentMarginLeft = s.ContentMarginRight = 10;
            s.ContentMarginTop = s.ContentMarginBottom = 8;
            return s;
        }

        /// <summary>
        /// Centres the card under its pawn's tile, keeps it 8 px inside the screen, and sets it 6
        /// px below the tile's card tab. If the tile no longer exists, the card closes.
        /// </summary>
        private static void PlaceCard()
        {
            if (_card == null || !GodotObject.IsInstanceValid(_card) || _cardId == null) return;
            Control anchor = null;
            foreach ((string tid, Control tile) in _tiles)
                if (tid == _cardId && tile != null && GodotObject.IsInstanceValid(tile)) anchor = tile;
            if (anchor == null) { CloseCard(); return; }
            Rect2 r = anchor.GetGlobalRect();
            _card.ResetSize();
            float x = r.Position.X + r.Size.X / 2f - _card.Size.X / 2f;
            float screenW = ScreenWidth();
            // A 48 px tile at x = 500 with a 400 px card gives x = 500 + 24 - 200 = 324, unless
            // that crosses an 8 px screen margin.
            x = Math.Max(8f, Math.Min(screenW - _card.Size.X - 8f, x));
            // Tiles are square, so the tab height comes from the tile's width.
            float y = r.Position.Y + r.Size.Y + TabH((int)r.Size.X) + 6f;
            _card.Position = new Vector2(x, y);
        }

        internal static void InstallCard(Func<Human, RafCardFacts> rafFacts)
        {
            _rafFacts = rafFacts;
        }

        /// <summary>
        /// Upper-cases only the first character and leaves the rest as is; null or empty gives an
        /// empty string.
        /// </summary>
        private static string Cap(string t) => string.IsNullOrEmpty(t) ? "" : char.ToUpperInvariant(t[0]) + t.Substring(1);

        /// <summary>
        /// Replaces the current selection with this pawn before opening its inventory view.
        /// </summary>
        private static void OpenGameInventory(Human h)
        {
            try
            {
                Selection.Clear();
                Selection.Select(h);
                SelectionInfo.OpenEntityInfo(new InventoryInfo(), h);
            }
            catch (Exception e) { OnceWarn("inv", "inventory window failed: " + e.Message); }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point in every locale. The default "0.#"
        /// turns 3.14 into 3.1 and 2.0 into 2.
        /// </summary>
        private static string Num(double v, string fmt = "0.#") => v.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// Tries the pawn's stat lookup, then a direct calculation, then gives NaN.
        /// </summary>
        private static float Stat(Human h, StatDec s)
        {
            try { return h.Stats.GetValue(s); }
            catch
            {
                try { return s.CalculateValueFor(h); }
                catch { return float.NaN; }
            }
        }

        /// <summary>
        /// Falls back to 1, which leaves spread unscaled, when the posture's modifier cannot be
        /// read.
        /// </summary>
        private static float PostureMod(PostureType p)
        {
            try { return p.AccuracyMod; } catch { return 1f; }
        }

        /// <summary>
        /// Returns "?" when the posture cannot be read. Reticle then finds no ring whose name
        /// matches.
        /// </summary>
        private static string CurrentPostureLabel(Human h)
        {
            try
            {
                PostureType p = h.Posture?.GetCurrentPosture();
                return p != null ? (p.Label ?? p.DecName) : "?";
            }
            catch { return "?"; }
        }

        /// <summary>Jumps the camera to the next pawn in danger (bleeding, downed, breaking or broken).</summary>
        internal static bool CycleDanger(bool reverse)
        {
            try
            {
                // Snapshots every pawn on the bar that still resolves. Those not bleeding get
                // BloodLeft 1. DangerOrder ranks them, and NextInDanger steps on from the last
                // pawn jumped to, backward when reverse is set.
                List<ColonistBarOrder.DangerPawn> pawns = new List<ColonistBarOrder.DangerPawn>(_arranged.Count);
                foreach (string id in _arranged)
                {
                    Human h = ResolveCached(id);
                    if (h == null) continue;
                    ComplexHealthTracker hc = Complex(h);
                    bool bleeding = hc != null && hc.BleedRate > 0f;
                    pawns.Add(new ColonistBarOrder.DangerPawn
                    {
                        Id = id,
                        Bleeding = bleeding,
                        BloodLeft = bleeding ? 1.0 - hc.BloodLoss : 1.0,
                        Downed = SafeDowned(h),
                        Breaking = MoodNow(h) == MoodState.Breaking,
                        Broken = InMental(h)
                    });
                }
                // _lastDanger is remembered only on success, so the next Tab continues from the
                // pawn just focused.
                string next = ColonistBarOrder.NextInDanger(ColonistBarOrder.DangerOrder(pawns), _lastDanger, reverse);
                // Returns false when nobody qualifies, and leaves the camera where it is.
                if (next == null) { Log.Info("[bar] Tab: nobody in danger"); return false; }
                _lastDanger = next;
                _focus?.Invoke(next);
                Log.Info("[bar] Tab -> " + next);
                return true;
            }
            catch (Exception e)
            {
                OnceWarn("tab", "next-in-danger failed: " + e.Message);
                return false;
            }
        }

        /// <summary>A key for what the pawn is wearing and carrying, so a portrait is redrawn only when its kit changes.</summary>
        private static string LookOf(Human h)
        {
            try
            {
                // Joins identity hashes of each equipped garment and both weapon slots. Two
                // garments, a primary and no secondary give something like "12,34,|56|0". Swapping
                // an item for another object changes the key; changes inside the same object do
                // not.
                Inventory inv = h != null ? h.Inventory : null;
                if (inv == null) return null;
                StringBuilder sb = new StringBuilder();
                foreach (Apparel a in inv.EquippedApparel) sb.Append(RuntimeHelpers.GetHashCode(a)).Append(',');
                sb.Append('|').Append(inv.PrimaryWeapon == null ? 0 : RuntimeHelpers.GetHashCode(inv.PrimaryWeapon));
                sb.Append('|').Append(inv.SecondaryWeapon == null ? 0 : RuntimeHelpers.GetHashCode(inv.SecondaryWeapon));
                return sb.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Removes and frees the current portrait, builds a new one 2 px smaller than the tile, and
        /// moves it to child 0 so it draws behind the overlays.
        /// </summary>
        private static void RedrawPortrait(string id, ColonistFact f, Control tile)
        {
            try
            {
                foreach (Node c in tile.GetChildren(false))
                    if (c is SubViewportContainer old) { tile.RemoveChild(old); old.QueueFree(); }
                int before = tile.GetChildCount(false);
                float side = tile.CustomMinimumSize.X - 2f;
                BuildPortrait(id, f.Name, side, side, tile);
                // The move happens only if BuildPortrait actually added a child. With portraits
                // off, or an unresolved pawn, the tile stays without one.
                if (tile.GetChildCount(false) > before) tile.MoveChild(tile.GetChild(tile.GetChildCount(false) - 1, false), 0);
                Log.Info("[bar] portrait redrawn for " + (f.Name ?? id) + " (kit changed)");
            }
            catch (Exception e) { OnceWarn("redraw", "portrait redraw failed: " + e.Message); }
        }

        /// <summary>The pawn's live condition as one tooltip line, or null when there is nothing to say.</summary>
        private static string LiveState(string id)
        {
            // Returns null for a pawn that no longer resolves, so the tooltip just omits the
            // status line.
            Human h = ResolveCached(id);
            if (h == null) return null;
            List<string> parts = new List<string>();
            try
            {
                ComplexHealthTracker hc = Complex(h);
                if (SafeDowned(h)) parts.Add("DOWNED");
                if (hc != null && hc.BleedRate > 0f)
                {
                    // The time left shows only when it is positive and under 1e9; otherwise it is
                    // plain BLEEDING.
                    double left = hc.TimeUntilBleedout;
                    parts.Add(left > 0 && left < 1e9 ? "BLEEDING — bleeds out in " + TimeUtility.Format(left) : "BLEEDING");
                }
                else if (Injured(h)) parts.Add("Injured");
                // Pain shows above 5%, in whole percent: 0.42 reads "pain 42%".
                if (hc != null && hc.Pain > 0.05f) parts.Add("pain " + (hc.Pain * 100f).ToString("0") + "%");
                string mental = InMental(h) ? MentalLabel(h) : null;
                if (mental != null) parts.Add("BROKEN — " + mental);
                Activity act = ActivityNow(h);
                if (act == Activity.Fighting) parts.Add("fighting");
                else if (act == Activity.Sleeping) parts.Add("asleep");
                else if (act == Activity.Idle) parts.Add("idle");
                if (SafeDrafted(h)) parts.Add("drafted");
                var mood = h.Mood;
                // Mood as a whole percent with the break state added: 0.31 while low reads "mood
                // 31% — low".
                if (mood != null)
                    parts.Add("mood " + (mood.CurrentMood * 100f).ToString("0") + "%" + (MoodNow(h) == MoodState.Breaking ? " — BREAKING" : MoodNow(h) == MoodState.Low ? " — low" : ""));
            }
            catch { }
            // Parts gathered before an exception are still returned.
            return parts.Count != 0 ? string.Join(" · ", parts) : null;
        }

        /// <summary>
        /// Caches by weak reference so tooltips, history, the card and Tab avoid calling the
        /// resolver each time. A collected or missing entry calls ResolvePawn again. Build clears
        /// the cache on every rebuild.
        /// </summary>
        private static Human ResolveCached(string id)
        {
            if (_pawnCache.TryGetValue(id, out WeakReference<Human> r) && r.TryGetTarget(out Human h) && h != null) return h;
            h = ResolvePawn(id);
            if (h != null) _pawnCache[id] = new WeakReference<Human>(h);
            return h;
        }

        private static string Tooltip(ColonistFact f)
        {
            // Ghost tiles get a fixed text naming the two actions OnGhostInput handles.
            if (f.Dead) return (f.FullName ?? f.Name ?? "?") + " — died\n\nClick: find the body · Right-click: dismiss";
            StringBuilder sb = new StringBuilder(f.FullName ?? f.Name ?? "?");
            if (!string.IsNullOrEmpty(f.RankName)) sb.Append(" — ").Append(f.RankName);
            // The squad line appears only with a squad id; a missing squad name reads "Squad".
            if (!string.IsNullOrEmpty(f.SquadId)) sb.Append("\n").Append(f.SquadName ?? "Squad");
            string live = LiveState(f.AgentId);
            if (live != null) sb.Append("\n").Append(live);
            sb.Append("\n\nRight-click: details · Double-click: find · Drag: reorder · Shift-drag: select several · Tab: next in danger · Ctrl+Tab: hide bar");
            return sb.ToString();
        }

        private static void LogLayoutAfterFrame()
        {
            try
            {
                if (_flow == null || !GodotObject.IsInstanceValid(_flow) || !_flow.IsInsideTree()) return;
                StringBuilder sb = new StringBuilder("[bar] layout flow=");
                sb.Append(_flow.Size.X.ToString("0")).Append('x').Append(_flow.Size.Y.ToString("0"))
                  .Append('@').Append(_flow.GlobalPosition.X.ToString("0")).Append(',').Append(_flow.GlobalPosition.Y.ToString("0"));
                int n = 0;
                foreach (var (_, tile) in _tiles)
                {
                    // Only the first six tiles are described, but the total count is appended.
                    if (n++ < 6 && tile != null && GodotObject.IsInstanceValid(tile))
                        sb.Append(" | ").Append(tile.Size.X.ToString("0")).Append('x').Append(tile.Size.Y.ToString("0"))
                          .Append('@').Append(tile.GlobalPosition.X.ToString("0")).Append(',').Append(tile.GlobalPosition.Y.ToString("0"));
                }
                sb.Append(" tiles=").Append(_tiles.Count);
                Log.Info(sb.ToString());
            }
            catch (Exception e) { Log.Warn("[bar] layout dump failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- portraits
        private static Shader BackdropShader => _backdropShader ??= new Shader { Code = BackdropShaderCode };

        /// <summary>
        /// Compiled the first time it is used and shared afterward.
        /// </summary>
        private static Shader PortraitShader => _portraitShader ??= new Shader { Code = PortraitShaderCode };

        /// <summary>An evenly lit copy of a pawn material, so portraits do not depend on the scene's lights.</summary>
        private static Material PortraitVersion(Material src)
        {
            // Shader materials are replaced by the portrait shader with the five tint parameters
            // copied over. Standard materials are duplicated without their subresources and
            // switched to unshaded. Anything else returns null, and the surface keeps its
            // material.
            if (src is ShaderMaterial sm && sm.Shader != null)
            {
                ShaderMaterial m = new ShaderMaterial { Shader = PortraitShader };
                foreach (string p in new[] { "ColorMask", "AlbedoMask", "PrimaryColor", "SecondaryColor", "enableTintMask" })
                    m.SetShaderParameter(p, sm.GetShaderParameter(p));
                return m;
            }
            // The duplicate is changed, not the source, so the in-game pawn's material is left
            // alone.
            if (src is StandardMaterial3D std && std.Duplicate(false) is StandardMaterial3D copy)
            {
                copy.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Walks the copied rig. For each mesh surface it converts the material in effect — the
        /// instance override first, then the surface override, then the mesh's own — and sets it as
        /// that surface's override. An exception skips the rest of that node's subtree.
        /// </summary>
        private static void Repaint(Node n)
        {
            try
            {
                if (n is MeshInstance3D mi && mi.Mesh != null)
                {
                    Material over = mi.MaterialOverride;
                    for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                    {
                        // A null conversion leaves that surface's material untouched and
                        // uncounted.
                        Material m = PortraitVersion(over ?? mi.GetSurfaceOverrideMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s));
                        if (m != null) { mi.SetSurfaceOverrideMaterial(s, m); _repaintedMeshes++; }
                    }
                    // The instance-wide override would otherwise take precedence over the
                    // per-surface overrides just set.
                    mi.MaterialOverride = null;
                }
                foreach (Node c in n.GetChildren(false)) Repaint(c);
            }
            catch (Exception e) { OnceWarn("repaint", "portrait repaint failed: " + e.Message); }
        }

        /// <summary>
        /// Renders a copy of the pawn's rig in a private 3D world: a backdrop quad, the rig turned
        /// PortraitYaw degrees, a directional light, a colour environment and a narrow 26° camera
        /// at head height. The viewport updates continuously at first. After 0.2 s it repaints the
        /// rig, renders once more and disables the rig's processing, leaving a frozen image.
        /// </summary>
        private static void BuildPortrait(string agentId, string displayName, float pw, float ph, Node parent)
        {
            // With portraits off, tiles simply have no portrait child, and adoption and redraw
            // find nothing to move.
            if (!PortraitsEnabled || parent == null) return;
            try
            {
                Human pawn = ResolvePawn(agentId);
                if (pawn == null) return;
                RigRenderer rig = pawn.Renderer as RigRenderer;
                if (rig == null) { OnceWarn("norig", "pawn renderer is not a RigRenderer — no portraits"); return; }
                RigNode node = rig.CopyRenderItem() as RigNode;
                if (node == null) { OnceWarn("nocopy", "CopyRenderItem gave no RigNode — no portraits"); return; }

                SubViewportContainer svc = new SubViewportContainer
                {
                    Name = "Bar Portrait " + agentId,
                    Stretch = true,
                    CustomMinimumSize = new Vector2(pw, ph),
                    MouseFilter = Godot.Control.MouseFilterEnum.Ignore
                };
                // Stretch, with a full-rect anchor and 1 px inset, makes the viewport follow the
                // container's size.
                svc.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
                svc.OffsetLeft = 1; svc.OffsetTop = 1; svc.OffsetRight = -1; svc.OffsetBottom = -1;

                // The initial viewport size is truncated to whole pixels from the requested width
                // and height.
                SubViewport vp = new SubViewport { Size = new Vector2I((int)pw, (int)ph) };
                vp.TransparentBg = false;
                vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
                vp.Msaa3D = Viewport.Msaa.Msaa4X;
                // Its own World3D keeps the copied rig, light and environment out of the game
                // scene.
                vp.OwnWorld3D = true;
                svc.AddChild(vp);

                // A soft gradient card behind the head.
                MeshInstance3D backdrop = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(3f, 3f) } };
                // The backdrop is 3 by 3 units and casts no shadow.
                backdrop.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                ShaderMaterial bm = new ShaderMaterial { Shader = BackdropShader };
                bm.SetShaderParameter("TopColor", new Color(0.2f, 0.23f, 0.29f, 1f));
                bm.SetShaderParameter("BottomColor", new Color(0.07f, 0.08f, 0.1f, 1f));
                backdrop.MaterialOverride = bm;
                vp.AddChild(backdrop);
                // Centred at head height, 1.1 units behind the rig's origin, opposite the camera.
                backdrop.Position = new Vector3(0, HeadHeight, -1.1f);

                vp.AddChild(node);
                node.Position = Vector3.Zero;
                // Turned so the face is seen at an angle rather than straight on.
                node.RotationDegrees = new Vector3(0, PortraitYaw, 0);

                DirectionalLight3D light = new DirectionalLight3D { LightEnergy = 1.5f };
                vp.AddChild(light);
                light.RotationDegrees = new Vector3(-20, 20, 0);

                Godot.Environment env = new Godot.Environment
                {
                    BackgroundMode = Godot.Environment.BGMode.Color,
                    BackgroundColor = new Color(0.13f, 0.145f, 0.17f, 1f),
                    AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = new Color(0.7f, 0.72f, 0.78f, 1f),
                    AmbientLightEnergy = 1.2f
                };
                vp.AddChild(new WorldEnvironment { Environment = env });

                Camera3D cam = new Camera3D { Fov = 26f, Current = true };
                vp.AddChild(cam);
                // The camera sits CameraDistance along +z at head height and looks straight back
                // along -z at the head.
                cam.LookAtFromPosition(new Vector3(0, HeadHeight, CameraDistance), new Vector3(0, HeadHeight, 0));

                parent.AddChild(svc);
                // Once the copied rig has settled: repaint it, render one last frame and freeze it.
                svc.GetTree().CreateTimer(0.2, true, false, false).Timeout += () =>
                {
                    // If the tile and rig were freed within 0.2 s, for example by a rebuild, the
                    // callback does nothing.
                    if (!GodotObject.IsInstanceValid(node)) return;
                    _repaintedMeshes = 0;
                    Repaint(node);
                    // From here the viewport keeps its last image instead of rendering every
                    // frame.
                    if (GodotObject.IsInstanceValid(vp)) vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
                    node.ProcessMode = Node.ProcessModeEnum.Disabled;
                    DiagOnce("ready", "portrait: repainted " + _repaintedMeshes + " mesh(es) for " + (displayName ?? "?"));
                };
                DiagOnce("plive", "portrait live for " + (displayName ?? "?") + " (" + pw + "x" + ph + ")");
            }
            catch (Exception e)
            {
                // Only the first stack frame goes into the once-per-session warning.
                string at = e.StackTrace == null ? "?" : e.StackTrace.Split('\n')[0].Trim();
                OnceWarn("portrait", "portrait build failed: " + e.GetType().Name + " — " + e.Message + " @ " + at);
            }
        }

        /// <summary>
        /// Until this is called, every resolve returns null, so tiles show no portraits and no live
        /// cues.
        /// </summary>
        internal static void InstallResolver(Func<string, Human> resolve)
        {
            _resolve = resolve;
        }

        /// <summary>
        /// A missing resolver or a throwing one both give null.
        /// </summary>
        private static Human ResolvePawn(string id)
        {
            try { return _resolve?.Invoke(id); } catch { return null; }
        }

        private static void DiagOnce(string key, string message)
        {
            // Keys get a "diag:" prefix, so they cannot clash with OnceWarn keys in the shared
            // set.
            try { if (_warned.Add("diag:" + key)) Log.Info("[bar] " + message + "."); } catch { }
        }

        private static void OnceWarn(string key, string message)
        {
            // The set is never cleared, so each key warns at most once per session.
            try { if (_warned.Add(key)) Log.Warn("[bar] " + message + ". (logged once per session)"); } catch { }
        }

        // ---------------------------------------------------------------- card styling
        private static Color Ink => MilStyle.Ink;
        /// <summary>
        /// Short aliases for MilStyle colours and fonts used by the card code below.
        /// </summary>
        private static Color Dim => MilStyle.Dim;
        private static Color Steel => MilStyle.Steel;
        private static Color Accent => MilStyle.Accent;
        private static Color GoodC => MilStyle.Good;
        private static Color WarnC => MilStyle.Warn;
        private static Color BadC => MilStyle.Bad;
        private static Color Track => MilStyle.Track;
        private static Color TrackEdge => MilStyle.TrackEdge;
        private static Godot.Font _fText => MilStyle.Text;
        private static Godot.Font _fTextBold => MilStyle.TextBold;
        private static Godot.Font _fMono => MilStyle.Mono;
        private static Godot.Font _fMonoBold => MilStyle.MonoBold;
        private static Godot.Font _fCaps => MilStyle.CapsFont;

        /// <summary>
        /// Loads MilStyle's fonts so the font aliases have values before labels use them.
        /// </summary>
        private static void LoadFonts() => MilStyle.LoadFonts();
        private static Label Font(Label l, Godot.Font f, int size, Color c) => MilStyle.Font(l, f, size, c);
        private static Label Caps(string text, Color c, int size = 13) => MilStyle.Caps(text, c, size);
        private static Label Mono(string text, Color c, int size = 15, bool bold = false) => MilStyle.MonoLabel(text, c, size, bold);
        private static StyleBoxFlat Flat(Color bg, Color edge, int border = 1) => MilStyle.Flat(bg, edge, border);
        private static Control Brackets(Color c, float ml, float mt, float mr, float mb, float len = 12f, float w = 2f) => MilStyle.Brackets(c, ml, mt, mr, mb, len, w);

        /// <summary>
        /// Neutral and any unlisted tone fall back to Ink.
        /// </summary>
        private static Color ToneOf(CardTone t) =>
            t == CardTone.Bad ? BadC : t == CardTone.Warn ? WarnC : t == CardTone.Good ? GoodC : t == CardTone.Muted ? Dim : Ink;

        /// <summary>Adds one history sample per living pawn on the bar: condition, suppression and discipline.</summary>
        private static void SampleHistory()
        {
            try
            {
                // Samples only pawns in the last build's order. A pawn's series is created on
                // first sample and kept for the session.
                foreach (string id in _arranged)
                {
                    Human h = ResolveCached(id);
                    // Dead pawns, ghosts among them, add no samples.
                    if (h == null || SafeDead(h)) continue;
                    if (!_history.TryGetValue(id, out History hist)) { hist = new History(); _history[id] = hist; }
                    ComplexHealthTracker hc = Complex(h);
                    // Condition is 1 minus pain, floored at 0, or 1 without complex health.
                    // Suppression is 0 while the runtime has none. Discipline is NaN when no card
                    // facts are installed.
                    hist.Condition.Add(hc != null ? Math.Max(0f, 1f - hc.Pain) : 1f);
                    hist.Suppression.Add(TacticalRuntime.Suppression != null ? TacticalRuntime.Suppression.FractionOf(RankAndFileMod.IdOf(h)) : 0.0);
                    RafCardFacts raf = _rafFacts != null ? _rafFacts(h) : new RafCardFacts { Discipline = double.NaN };
                    hist.Discipline.Add(raf.Discipline);
                }
            }
            catch (Exception e) { OnceWarn("history", "card history sample failed: " + e.Message); }
        }

        private static void BuildCardFrame()
        {
            // Clears everything except the refresh Timer, then rebuilds the card. Label and chip
            // references go into fields so FillCard only updates text and colours.
            foreach (Node c in _card.GetChildren(false))
                if (!(c is Godot.Timer)) { _card.RemoveChild(c); c.QueueFree(); }
            LoadFonts();
            _card.Theme = MilStyle.SharedTheme;
            _card.AddThemeStyleboxOverride("panel", CardShell());
            // Reads the shell back so the corner brackets get its content margins and hug the
            // content area.
            StyleBoxFlat shell = (StyleBoxFlat)_card.GetThemeStylebox("panel");
            _card.AddChild(Brackets(new Color(Ink, 0.85f), shell.ContentMarginLeft, shell.ContentMarginTop, shell.ContentMarginRight, shell.ContentMarginBottom, 12f, 2f));

            // CardW sets the column's minimum width and so the card's content width.
            VBoxContainer col = new VBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(CardW, 0) };
            col.AddThemeConstantOverride("separation", 6);
            _card.AddChild(col);
            col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });

            // Header: eyebrow and name, the status chip, and the close button.
            HBoxContainer head = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            head.AddThemeConstantOverride("separation", 10);
            col.AddChild(head);
            VBoxContainer names = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            names.AddThemeConstantOverride("separation", 0);
            head.AddChild(names);
            _cardEyebrow = Caps("", Dim, 12);
            names.AddChild(_cardEyebrow);
            _cardName = Font(new Label { ClipText = true, CustomMinimumSize = new Vector2(220, 0) }, _fTextBold, 24, Ink);
            names.AddChild(_cardName);

            // Transparent fill with an Ink edge; FillCard recolours the edge to match the status.
            _chipBox = Flat(new Color(0, 0, 0, 0), Ink, 1);
            _chipBox.ContentMarginLeft = _chipBox.ContentMarginRight = 7;
            _chipBox.ContentMarginTop = _chipBox.ContentMarginBottom = 1;
            _cardChip = new PanelContainer { SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            _cardChip.AddThemeStyleboxOverride("panel", _chipBox);
            _cardStatus = Caps("", Ink, 12);
            _cardChip.AddChild(_cardStatus);
            head.AddChild(_cardChip);

            Button close = new Button { Text = "X", FocusMode = Control.FocusModeEnum.None, TooltipText = "Close", SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter, Flat = true };
            StyleFlatButton(close, false);
            close.Pressed += CloseCard;
            head.AddChild(close);

            // Page tabs.
            HBoxContainer tabs = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            tabs.AddThemeConstantOverride("separation", 2);
            col.AddChild(tabs);
            _pageButtons.Clear();
            // One button per page, keyed by name in _pageButtons for StyleTabs.
            foreach (string page in Pages)
            {
                Button b = new Button { Text = page.ToUpperInvariant(), FocusMode = Control.FocusModeEnum.None, Flat = true, SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
                // Picking a page restyles the tabs and refills the body at once, without waiting
                // for the timer.
                b.Pressed += () => { _cardPage = page; StyleTabs(); FillCard(); };
                tabs.AddChild(b);
                _pageButtons[page] = b;
            }
            StyleTabs();
            col.AddChild(Hairline());

            _cardBody = new VBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            _cardBody.AddThemeConstantOverride("separation", 6);
            col.AddChild(_cardBody);

            _openInv = new Button { Text = "OPEN FULL INVENTORY", FocusMode = Control.FocusModeEnum.None };
            StyleFlatButton(_openInv, true);
            // The pawn is resolved when the button is pressed, so the button follows whichever
            // pawn the card shows.
            _openInv.Pressed += () =>
            {
                Human h = _cardId != null ? ResolveCached(_cardId) : null;
                if (h != null) OpenGameInventory(h);
            };
            col.AddChild(_openInv);
        }

        private static StyleBoxFlat CardShell()
        {
            StyleBoxFlat s = Flat(new Color(0.035f, 0.04f, 0.045f, 0.96f), Steel, 1);
            s.ContentMarginLeft = s.ContentMarginRight = 16;
            s.ContentMarginTop = 10;
            s.ContentMarginBottom = 16;
            s.ShadowColor = new Color(0, 0, 0, 0.5f);
            s.ShadowSize = 8;
            return s;
        }

        private static void StyleFlatButton(Button b, bool outlined) => MilStyle.Button(b, outlined);

        /// <summary>
        /// The active tab gets a faint Ink fill and a 2 px Ink bottom border; the others get a 1 px
        /// TrackEdge line. One stylebox serves all four button states, so pressing or hovering does
        /// not change the look.
        /// </summary>
        private static void StyleTabs()
        {
            foreach (KeyValuePair<string, Button> kv in _pageButtons)
            {
                // The comparison is against the current page name in _cardPage.
                bool on = kv.Key == _cardPage;
                StyleBoxFlat sb = new StyleBoxFlat { BgColor = on ? new Color(Ink, 0.05f) : new Color(0, 0, 0, 0), BorderColor = on ? Ink : TrackEdge };
                sb.BorderWidthBottom = on ? 2 : 1;
                sb.ContentMarginTop = sb.ContentMarginBottom = 4;
                if (_fCaps != null) kv.Value.AddThemeFontOverride("font", _fCaps);
                kv.Value.AddThemeFontSizeOverride("font_size", 14);
                foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) kv.Value.AddThemeStyleboxOverride(state, sb);
                kv.Value.AddThemeColorOverride("font_color", on ? Ink : Dim);
                kv.Value.AddThemeColorOverride("font_hover_color", Ink);
            }
        }

        private static void FillCard()
        {
            try
            {
                if (_card == null || !GodotObject.IsInstanceValid(_card) || _cardId == null) return;
                Human h = ResolveCached(_cardId);
                // A pawn that no longer resolves closes the card, which also rebuilds the bar.
                if (h == null) { CloseCard(); return; }
                // The frame is built only when missing, so timer refreshes reuse the header and
                // only replace the body.
                if (_cardBody == null || !GodotObject.IsInstanceValid(_cardBody)) BuildCardFrame();

                RafCardFacts raf = _rafFacts != null ? _rafFacts(h) : new RafCardFacts { Discipline = double.NaN };
                Threat th = ThreatFor(h);
                // Prefers the full name from the last living facts, then the short name, then the
                // pawn's own label.
                bool known = _lastFacts.TryGetValue(_cardId, out ColonistFact fact);
                _cardName.Text = known ? (fact.FullName ?? fact.Name) : h.ShortNameOrLabel;

                List<string> eyebrow = new List<string>
                {
                    raf.IsOfficer ? (raf.Rank ?? "Officer").ToUpperInvariant() : (raf.Enlisted ?? "Private").ToUpperInvariant()
                };
                if (raf.HasSquad) eyebrow.Add(raf.SquadName.ToUpperInvariant());
                _cardEyebrow.Text = string.Join("  ·  ", eyebrow);

                (string status, Color statusColor) = StatusOf(h, th);
                _cardStatus.Text = status;
                _chipBox.BorderColor = statusColor;
                _chipBox.BgColor = new Color(0, 0, 0, 0);
                _cardStatus.AddThemeColorOverride("font_color", statusColor);
                // The inventory button appears only on the Kit page.
                _openInv.Visible = _cardPage == "Kit";

                // Children are removed before freeing, so the new page's rows do not appear beside
                // the old ones for a frame.
                foreach (Node c in _cardBody.GetChildren(false)) { _cardBody.RemoveChild(c); c.QueueFree(); }
                if (_cardPage == "Kit") KitPage(h);
                else if (_cardPage == "Record") RecordPage(h, raf);
                else TacticalPage(h, raf, th);

                // Placed now and again after a deferred call, since the card's size for the new
                // content may only settle later in the frame.
                PlaceCard();
                Callable.From((Action)PlaceCard).CallDeferred();
            }
            catch (Exception e)
            {
                OnceWarn("card", "pawn card failed: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim());
            }
        }

        /// <summary>
        /// The first match wins, in this order: down, broken, fighting, exposed, concealed,
        /// drafted, asleep, idle, on duty. A drafted pawn that hostiles cannot see shows CONCEALED,
        /// not DRAFTED.
        /// </summary>
        private static (string, Color) StatusOf(Human h, Threat th)
        {
            if (SafeDowned(h)) return ("DOWN", BadC);
            if (InMental(h)) return ("BROKEN", MentalEdge);
            Activity act = ActivityNow(h);
            if (act == Activity.Fighting) return ("ENGAGED", Accent);
            if (th.Enemy != null && th.SeenBy > 0) return ("EXPOSED", WarnC);
            if (th.Enemy != null) return ("CONCEALED", GoodC);
            if (SafeDrafted(h)) return ("DRAFTED", DraftedEdge);
            if (act == Activity.Sleeping) return ("ASLEEP", SleepTint);
            if (act == Activity.Idle) return ("IDLE", Dim);
            return ("ON DUTY", Dim);
        }

        /// <summary>
        /// Header readouts come first: estimated DPS, damage against the current threat, range and
        /// penetration. Then come weapon, threat, resolve, history, orders, combat trait chips and
        /// wounds.
        /// </summary>
        private static void TacticalPage(Human h, RafCardFacts raf, Threat th)
        {
            Weapon weapon = null;
            // The active combat weapon is preferred, then the primary; a read failure leaves the
            // pawn unarmed.
            try { weapon = h.Combat?.ActiveWeapon ?? h.Inventory?.PrimaryWeapon; } catch { }
            float accuracy = Stat(h, StatDecOf.ShootingAccuracy);
            float recoil = Stat(h, StatDecOf.RecoilControl);
            WeaponDec wd = weapon?.WeaponDec;
            RangedAttackData ranged = wd?.RangedAttack;
            ProjectileDec proj = wd != null ? wd.Ammo?.ProjectileDec : null;

            double dps = 0, through = double.NaN;
            if (ranged != null && proj != null)
            {
                // Burst counts only when the weapon bursts and burst fire is allowed. A pawn
                // without combat settings is allowed.
                int burst = ranged.BurstCount > 1 && (h.Combat == null || h.Combat.AllowBurstFire) ? ranged.BurstCount : 1;
                dps = PawnCard.EstimateDps(proj.Damage, wd.Ammo.ProjectileCount, burst, ranged.DelayBetweenShots, weapon.AimTime, ranged.BaseRecoil, recoil, wd.MagazineSize, wd.ReloadTime, weapon.UsesAmmo);
                // The through share is computed only against an enemy and with a projectile, so it
                // stays NaN for melee or when no enemy is found.
                if (th.Enemy != null) through = ThroughVs(th.Enemy, proj.Penetration, proj.DamageType);
            }

            HBoxContainer top = Row(14);
            top.AddChild(Readout("EST. DPS", weapon == null ? "—" : Num(dps), "all hits", true, Ink));
            // VS TARGET is DPS times the expected through share, so 12 DPS at 0.5 shows 6. Colours
            // switch at 0.4 and 0.75.
            top.AddChild(Readout("VS TARGET", double.IsNaN(through) ? "—" : Num(dps * through),
                double.IsNaN(through) ? (weapon == null ? "unarmed" : th.Enemy == null ? "no enemy" : "melee") : PawnCard.Pct(through) + " pierces",
                true, double.IsNaN(through) ? Dim : through < 0.4 ? BadC : through < 0.75 ? WarnC : GoodC));
            top.AddChild(Readout("RANGE", wd == null ? "—" : Num(wd.Range, "0") + " m", null, true, Ink));
            top.AddChild(Readout("PEN", proj == null ? "—" : Num(proj.Penetration), null, true, Ink));
            _cardBody.AddChild(top);

            Section("WEAPON");
            if (weapon == null) _cardBody.AddChild(Small(new Label { Text = "Unarmed" }, Dim));
            else
            {
                HBoxContainer row = Row(12);
                VBoxContainer info = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                info.AddThemeConstantOverride("separation", 4);
                row.AddChild(info);
                info.AddChild(Body(new Label { Text = Cap(weapon.ShortNameOrLabel) + (ranged != null && ranged.BurstCount > 1 ? "  ·  burst " + ranged.BurstCount : "") }, Ink));
                if (weapon.UsesAmmo)
                {
                    // Stays -1 if the read throws. The label shows that as 0 spare.
                    int spare = -1;
                    try { spare = h.Inventory.GetStoredQuantity(wd.Ammo); } catch { }
                    info.AddChild(Pips(weapon.CurrentAmmo, wd.MagazineSize));
                    string reloading = h.Posture != null && h.Posture.ReloadProgress > 0f ? "  ·  RELOADING " + PawnCard.Pct(h.Posture.ReloadProgress) : "";
                    info.AddChild(Small(new Label { Text = weapon.CurrentAmmo + " / " + wd.MagazineSize + " loaded  ·  " + Math.Max(0, spare) + " spare" + reloading },
                        ToneOf(PawnCard.AmmoTone(weapon.CurrentAmmo, wd.MagazineSize, spare))));
                }
                if (ranged != null)
                {
                    // Spread per posture comes from the weapon's base sway, that posture's
                    // accuracy modifier and the shooter's accuracy stat.
                    double stand = PawnCard.SpreadMrad(wd.BaseSway, PostureMod(PostureTypeOf.Standing), accuracy);
                    double crouch = PawnCard.SpreadMrad(wd.BaseSway, PostureMod(PostureTypeOf.Crouching), accuracy);
                    double prone = PawnCard.SpreadMrad(wd.BaseSway, PostureMod(PostureTypeOf.Prone), accuracy);
                    info.AddChild(Small(new Label
                    {
                        Text = "Spread  " + Num(stand, "0.0") + " stand · " + Num(crouch, "0.0") + " crouch · " + Num(prone, "0.0") + " prone (mrad)",
                        AutowrapMode = TextServer.AutowrapMode.WordSmart,
                        CustomMinimumSize = new Vector2(250, 0)
                    }, Dim));
                    row.AddChild(Reticle(stand, crouch, prone, CurrentPostureLabel(h)));
                }
                _cardBody.AddChild(row);
            }

            Section("THREAT");
            if (th.Enemy == null) _cardBody.AddChild(Small(new Label { Text = "No hostiles on the map" }, Dim));
            else
            {
                // In range means the threat's distance is at most the weapon's range.
                bool inRange = wd != null && th.Distance <= wd.Range;
                _cardBody.AddChild(KeyValue(Cap(th.Enemy.ShortNameOrLabel), Num(th.Distance, "0") + " m  ·  " + (wd == null ? "unarmed" : inRange ? "IN RANGE" : "out of range"), inRange ? Accent : Dim));
                // SeenBy 0 lists how many were checked. Otherwise it adds a prone hint when lying
                // down would hide the pawn from all who now see it.
                string sight = th.SeenBy == 0
                    ? "Hidden from all " + th.Considered + " nearby"
                    : "Seen by " + th.SeenBy + " of " + th.Considered + (th.ProneHides ? "  ·  going prone would hide" : "");
                _cardBody.AddChild(KeyValue("Line of sight", sight, th.SeenBy == 0 ? GoodC : th.ProneHides ? WarnC : BadC));
                if (!double.IsNaN(through))
                    _cardBody.AddChild(Meter("Through armour", through, PawnCard.Pct(through), through < 0.4 ? BadC : through < 0.75 ? WarnC : GoodC));
            }

            Section("RESOLVE");
            ComplexHealthTracker hc = Complex(h);
            // The same condition measure as the history samples: 1 minus pain, or 1 without
            // complex health.
            double cond = hc != null ? Math.Max(0f, 1f - hc.Pain) : 1f;
            _cardBody.AddChild(Meter("Condition", cond, PawnCard.Pct(cond) + (cond <= 0 ? " · down" : ""), cond < 0.35 ? BadC : cond < 0.65 ? WarnC : GoodC));
            // The meter's tick marks the hold cutoff. At or above it the note reads holds,
            // otherwise may break.
            if (!double.IsNaN(raf.Discipline))
                _cardBody.AddChild(Meter("Discipline", raf.Discipline, PawnCard.Pct(raf.Discipline) + (raf.Discipline >= DisciplinePolicy.HoldsUnderFireCutoff ? " · holds" : " · may break"), raf.Discipline >= DisciplinePolicy.HoldsUnderFireCutoff ? GoodC : WarnC, DisciplinePolicy.HoldsUnderFireCutoff));
            // Shown above 0.005. The bar is scaled so a shock of 0.5 fills it, and 0.25 fills
            // half.
            if (raf.MoraleShock > 0.005)
                _cardBody.AddChild(Meter("Morale shock", raf.MoraleShock / 0.5, "-" + PawnCard.Pct(raf.MoraleShock) + " · pinned", BadC));
            double supp = TacticalRuntime.Suppression != null ? TacticalRuntime.Suppression.FractionOf(RankAndFileMod.IdOf(h)) : 0;
            _cardBody.AddChild(Meter("Suppression", supp, (raf.Suppression ?? "Calm").ToUpperInvariant(), raf.Suppression == "Pinned" ? BadC : raf.Suppression == "Shaken" ? WarnC : Dim));

            if (_history.TryGetValue(_cardId, out History hist) && hist.Condition.Count >= 2)
            {
                // Minutes come from the sample count at two seconds each. 30 samples read LAST 1
                // MIN and 60 read LAST 2 MIN.
                Section("LAST " + Math.Max(1, (int)Math.Round(hist.Condition.Count * 2 / 60.0)) + " MIN");
                _cardBody.AddChild(Spark("Condition", hist.Condition.Values(), GoodC, double.NaN));
                // The discipline trace shows only for squad members, with the hold cutoff as its
                // threshold line.
                if (raf.HasSquad) _cardBody.AddChild(Spark("Discipline", hist.Discipline.Values(), Ink, DisciplinePolicy.HoldsUnderFireCutoff));
                _cardBody.AddChild(Spark("Suppression", hist.Suppression.Values(), WarnC, double.NaN));
            }

            Section("ORDERS");
            _cardBody.AddChild(KeyValue(
                raf.HasSquad ? raf.SquadName + (raf.IsCaptainOfSquad ? " (leads)" : "") : "No squad",
                raf.HasSquad ? raf.Stance + "  ·  " + raf.Formation + "  ·  " + raf.Doctrine : "unassigned",
                raf.HasSquad ? Ink : Dim));

            // Traits that change combat stats, as chips.
            HFlowContainer traits = new HFlowContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            // Chips wrap onto new lines instead of widening the card.
            traits.AddThemeConstantOverride("h_separation", 6);
            traits.AddThemeConstantOverride("v_separation", 4);
            int traitCount = 0;
            try
            {
                // Only traits with at least one combat-category stat modifier get a chip. The
                // modifiers are listed as multipliers such as "×1.10".
                foreach (TraitDec t in h.Traits.GetAllTraits())
                {
                    List<string> mods = new List<string>();
                    if (t.StatMods != null)
                        foreach (KeyValuePair<StatDec, float> kv in t.StatMods)
                            if (kv.Key != null && kv.Key.Category == StatCategoryDecOf.Combat)
                                mods.Add((kv.Key.Label ?? kv.Key.DecName) + " ×" + Num(kv.Value, "0.00"));
                    // A trait with no combat modifiers is skipped and does not add to traitCount.
                    if (mods.Count == 0) continue;
                    traitCount++;
                    traits.AddChild(Chip(Cap(t.Label ?? t.DecName), string.Join("\n", mods)));
                }
            }
            catch { }
            if (traitCount > 0) _cardBody.AddChild(traits);

            // Each entry is a body part's damage as a fraction of its scaled maximum.
            List<KeyValuePair<string, double>> wounds = new List<KeyValuePair<string, double>>();
            if (hc != null)
            {
                try
                {
                    foreach (KeyValuePair<string, List<Injury>> part in hc.Injuries)
                    {
                        if (part.Value == null || part.Value.Count == 0) continue;
                        // Parts with a maximum of 0 are skipped, so there is no division by zero.
                        int max = hc.GetScaledMaxHealthFor(part.Key);
                        string label = hc.Props.Body.AllParts.TryGetValue(part.Key, out BodyPartData bp) && bp != null ? bp.Label : part.Key;
                        // A part is labelled from the body definition when found, otherwise by its
                        // key.
                        if (max > 0) wounds.Add(new KeyValuePair<string, double>(label, (double)hc.GetTotalDamageFor(part.Key) / max));
                    }
                }
                catch { }
            }
            // The WOUNDS section appears when there are wounds or the pawn is bleeding.
            if (wounds.Count > 0 || (hc != null && hc.BleedRate > 0f))
            {
                Section("WOUNDS");
                if (hc != null && hc.BleedRate > 0f)
                {
                    double left = hc.TimeUntilBleedout;
                    // The blood meter shows blood left, with the bleed-out time or "?".
                    _cardBody.AddChild(Meter("Blood", Math.Max(0f, 1f - hc.BloodLoss), "out in " + (left > 0 && left < 1e9 ? TimeUtility.Format(left) : "?"), BadC));
                }
                // The four worst parts, most damaged first. At 0.75 and above they read "near
                // lost" in red; 0.4 and above is amber.
                foreach (KeyValuePair<string, double> w in wounds.OrderByDescending(p => p.Value).Take(4))
                    _cardBody.AddChild(Meter(Cap(w.Key), w.Value, PawnCard.Pct(w.Value) + " damaged" + (w.Value >= 0.75 ? " · near lost" : ""), w.Value >= 0.75 ? BadC : w.Value >= 0.4 ? WarnC : Dim));
            }
        }

        private static void RecordPage(Human h, RafCardFacts raf)
        {
            // A null record shows zeros in every total.
            PawnCombatRecord rec = CombatLog.Ledger.Get(RankAndFileMod.IdOf(h));
            HBoxContainer totals = Row(12);
            totals.AddChild(Readout("KILLS", rec == null ? "0" : rec.Kills.ToString(), rec != null && rec.Hunts > 0 ? rec.Hunts + " hunted" : null, true, Ink));
            totals.AddChild(Readout("DOWNED", rec == null ? "0" : rec.Downs.ToString(), null, true, Ink));
            totals.AddChild(Readout("DEALT", rec == null ? "0" : Num(rec.Dealt, "0"), (rec == null ? 0 : rec.Hits) + " hits", true, Ink));
            totals.AddChild(Readout("TAKEN", rec == null ? "0" : Num(rec.Taken, "0"), null, true, Ink));
            _cardBody.AddChild(totals);

            Section("PER BATTLE  ·  LAST 12");
            List<BattleLine> battles = new List<BattleLine>();
            if (rec != null) battles.AddRange(rec.Battles);
            // The current battle is appended, labelled "now", only when it has any damage dealt or
            // taken, or any kills.
            bool live = rec != null && (rec.Current.Dealt > 0 || rec.Current.Taken > 0 || rec.Current.Kills > 0);
            if (live) battles.Add(rec.Current);
            if (battles.Count == 0) _cardBody.AddChild(Small(new Label { Text = "No battles fought yet" }, Dim));
            else
            {
                _cardBody.AddChild(BattleChart(battles, live));
                HBoxContainer legend = Row(14);
                legend.AddChild(LegendKey(Ink, "dealt"));
                legend.AddChild(LegendKey(Dim, "taken"));
                legend.AddChild(LegendKey(BadC, "kill"));
                _cardBody.AddChild(legend);
            }

            Section("SERVICE");
            if (raf.IsOfficer)
            {
                // Officers show level progress; everyone else gets the enlisted rank line instead.
                _cardBody.AddChild(Meter((raf.Rank ?? "Officer") + " · L" + raf.Level, raf.XpFraction, PawnCard.Pct(raf.XpFraction) + " to next level", Accent));
                // The command meter shows only when the maximum is positive, which keeps the ratio
                // finite.
                if (raf.CommandMax > 0)
                    _cardBody.AddChild(Meter("Command", raf.CommandCurrent / raf.CommandMax, Num(Math.Floor(raf.CommandCurrent), "0") + " / " + Num(Math.Floor(raf.CommandMax), "0"), Ink));
            }
            else _cardBody.AddChild(KeyValue("Rank", raf.EnlistedLine(), Dim));
            if (raf.HasSquad)
                _cardBody.AddChild(KeyValue(raf.SquadName, raf.SquadBattles + " battle(s)" + (raf.SquadVeteran ? "  ·  VETERAN UNIT" : ""), raf.SquadVeteran ? Accent : Ink));

            Section("DECORATIONS");
            ServiceRecord sr = null;
            // A null id is looked up as an empty string. A miss leaves sr null and both lists
            // empty.
            RankAndFileMod.Decor?.People.TryGetValue(RankAndFileMod.IdOf(h) ?? "", out sr);
            // Medals keep catalogue order, filtered to those this person holds.
            List<DecorationDef> medals = sr == null ? new List<DecorationDef>() : DecorationCatalog.Medals.Where(m => sr.Medals.Contains(m.Id)).ToList();
            List<DecorationDef> ribbons = sr == null ? new List<DecorationDef>() : DecorationCatalog.Ribbons.Where(r => sr.RibbonCount(r.Id) > 0).ToList();
            if (medals.Count == 0 && ribbons.Count == 0)
            {
                _cardBody.AddChild(Small(new Label { Text = "No decorations yet" }, Dim));
                return;
            }
            if (medals.Count > 0)
            {
                HBoxContainer row = Row(8);
                foreach (DecorationDef m in medals) row.AddChild(DecorationViews.Medal(m, 40f, 56f));
                _cardBody.AddChild(row);
            }
            if (ribbons.Count > 0)
            {
                GridContainer grid = new GridContainer { Columns = 3, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                grid.AddThemeConstantOverride("h_separation", 3);
                grid.AddThemeConstantOverride("v_separation", 3);
                foreach (DecorationDef r in ribbons) grid.AddChild(DecorationViews.Ribbon(r, sr.RibbonCount(r.Id), sr.DrillFocus, 60f, 18f));
                _cardBody.AddChild(grid);
            }
        }

        private static void KitPage(Human h)
        {
            Inventory inv = h.Inventory;
            Section("WEAPONS");
            // Both slots are always listed; an empty one reads "none".
            foreach ((string slot, Weapon w) in new[] { ("Primary", inv?.PrimaryWeapon), ("Secondary", inv?.SecondaryWeapon) })
            {
                if (w == null) { _cardBody.AddChild(KeyValue(slot, "none", Dim)); continue; }
                _cardBody.AddChild(KeyValue(slot, Cap(w.ShortNameOrLabel), Ink));
                if (!w.UsesAmmo) continue;
                int spare = -1;
                // Stays -1 on failure and is shown as 0 spare.
                try { spare = inv.GetStoredQuantity(w.WeaponDec.Ammo); } catch { }
                HBoxContainer row = Row(8);
                row.AddChild(new Control { CustomMinimumSize = new Vector2(110, 0), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
                row.AddChild(Pips(w.CurrentAmmo, w.WeaponDec.MagazineSize));
                row.AddChild(Small(new Label { Text = Math.Max(0, spare) + " spare" }, ToneOf(PawnCard.AmmoTone(w.CurrentAmmo, w.WeaponDec.MagazineSize, spare))));
                _cardBody.AddChild(row);
            }

            Section("ARMOUR & CLOTHING");
            int worn = 0;
            try
            {
                foreach (Apparel a in inv.EquippedApparel)
                {
                    worn++;
                    float armor = 0f, cover = 0f;
                    // Reports the highest armour value among the garment's coverage entries, with
                    // that entry's coverage.
                    if (a.ApparelDec?.ArmorCoverage != null)
                        foreach (ArmorCoverage ac in a.ApparelDec.ArmorCoverage)
                            if (ac.ArmorValue > armor) { armor = ac.ArmorValue; cover = ac.Coverage; }
                    // Condition defaults to 1 when the garment's health cannot be read.
                    double cond = 1;
                    try { cond = a.Health.HealthRatio; } catch { }
                    _cardBody.AddChild(Meter(Cap(a.ShortNameOrLabel), cond,
                        (armor > 0f ? "armour " + Num(armor) + " · " + PawnCard.Pct(cover) + " cover · " : "no armour · ") + PawnCard.Pct(cond),
                        armor > 0f ? Ink : Dim));
                }
            }
            catch { }
            if (worn == 0) _cardBody.AddChild(Small(new Label { Text = "Nothing worn" }, Dim));

            Section("CARRYING");
            try
            {
                // Load is mass over capacity, or 0 without capacity. Above 0.9 it turns amber.
                double load = inv.MassCapacity > 0f ? inv.CurrentMass / inv.MassCapacity : 0f;
                _cardBody.AddChild(Meter("Load", load, Num(inv.CurrentMass, "0.0") + " / " + Num(inv.MassCapacity, "0") + " kg", load > 0.9 ? WarnC : Ink));
                HFlowContainer items = new HFlowContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                items.AddThemeConstantOverride("h_separation", 6);
                items.AddThemeConstantOverride("v_separation", 4);
                // At most ten stored items are shown as chips.
                foreach (Item it in inv.StoredItems.Take(10)) items.AddChild(Chip(Cap(it.ShortNameOrLabelWithStackCount), null));
                if (items.GetChildCount(false) > 0) _cardBody.AddChild(items);
            }
            catch { }
        }

        // ---------------------------------------------------------------- threat
        private static Threat ThreatFor(Human h)
        {
            // Left default, with no enemy, when there is no map, no hostile, or an exception.
            Threat result = default;
            try
            {
                Map map = World.Active?.ActiveMap;
                if (map == null) return result;
                // The eight nearest living, non-downed agents that are not the player's and are
                // hostile to the player.
                List<Agent> enemies = map.GetSpawnedEntities<Agent>()
                    .Where(a => !a.IsDeadOrDowned && a.Faction != FactionDecOf.Player
                        && World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile)
                    .OrderBy(a => a.PositionWorld.DistanceSquaredTo(h.PositionWorld))
                    .Take(8).ToList();
                if (enemies.Count == 0) return result;
                Entity target = null;
                try { target = h.Combat?.AttackTarget; } catch { }
                // The pawn's own attack target wins when it is an agent, even one outside those
                // eight. Distance is measured to it.
                result.Enemy = target as Agent ?? enemies[0];
                Godot.Vector3 p = result.Enemy.PositionWorld;
                result.Distance = Math.Sqrt(p.DistanceSquaredTo(h.PositionWorld));
                result.Considered = enemies.Count;
                bool seenProne = false;
                foreach (Agent e in enemies)
                {
                    // Each enemy that sees the pawn is counted. A second test with the pawn prone
                    // decides whether that enemy would still see it.
                    if (LineOfSight.IsVisibleTo(e, h, map, ref p)) { result.SeenBy++; if (LineOfSight.IsVisibleTo(h, e, map, h.PositionWorld, PostureTypeOf.Prone, ref p)) seenProne = true; }
                }
                // True only when someone sees the pawn now and none of them would while it is
                // prone.
                result.ProneHides = result.SeenBy > 0 && !seenProne;
            }
            catch (Exception e) { OnceWarn("threat", "threat read failed: " + e.Message); }
            return result;
        }

        /// <summary>Expected share of a shot of this penetration that gets through the target's armour.</summary>
        private static double ThroughVs(Agent target, double penetration, DamageTypeDec type)
        {
            try
            {
                // Builds, for each body part of the target, the armour layers of worn apparel
                // covering it: armour value, coverage and the garment's condition.
                // PawnCard.ExpectedThrough combines these with the target's resistance to this
                // damage type.
                List<IList<PawnCard.ArmorLayer>> body = new List<IList<PawnCard.ArmorLayer>>();
                List<Apparel> worn = target.Inventory?.EquippedApparel ?? new List<Apparel>();
                if (target.Health is ComplexHealthTracker hc)
                    foreach (string part in hc.Props.Body.AllParts.Keys)
                    {
                        List<PawnCard.ArmorLayer> layer = new List<PawnCard.ArmorLayer>();
                        foreach (Apparel a in worn)
                            if (a.ApparelDec?.ArmorCoverage != null)
                            {
                                double cond = 1; try { cond = a.Health.HealthRatio; } catch { }
                                foreach (ArmorCoverage ac in a.ApparelDec.ArmorCoverage)
                                    if (ac.BodyParts != null && ac.BodyParts.Contains(part))
                                        layer.Add(new PawnCard.ArmorLayer { Armor = ac.ArmorValue, Coverage = ac.Coverage, Condition = cond });
                            }
                        body.Add(layer);
                    }
                double resist = 0;
                // Resistance stays 0 without a damage type or a matching resistance entry.
                if (type != null && target.Dec.DamageResist != null && target.Dec.DamageResist.TryGetValue(type, out float r)) resist = r;
                return PawnCard.ExpectedThrough(penetration, body, resist);
            }
            catch { return double.NaN; }
        }

        // ---------------------------------------------------------------- build helpers
        internal static readonly Color SleepTint = new Color(0.62f, 0.78f, 1f, 1f);

        /// <summary>
        /// Small is 14 px regular and Body is 17 px bold, both from the shared text fonts.
        /// </summary>
        private static Label Small(Label l, Color c) => Font(l, _fText, 14, c);
        private static Label Body(Label l, Color c) => Font(l, _fTextBold, 17, c);

        /// <summary>
        /// A horizontal row that ignores the mouse, with the given separation.
        /// </summary>
        private static HBoxContainer Row(int sep)
        { HBoxContainer r = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore }; r.AddThemeConstantOverride("separation", sep); return r; }

        /// <summary>
        /// A 1 px full-width divider in the track edge colour.
        /// </summary>
        private static ColorRect Hairline() => new ColorRect { Color = TrackEdge, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };

        /// <summary>Caps label with a 2px accent tick — section dividers.</summary>
        private static void Section(string title)
        {
            // A short dim tick, the title, then a hairline that fills the rest of the row.
            HBoxContainer row = Row(8);
            row.AddChild(new ColorRect { Color = Dim, CustomMinimumSize = new Vector2(2, 10), SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter, MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            row.AddChild(Caps(title, Dim, 12));
            ColorRect rule = Hairline();
            rule.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            rule.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
            row.AddChild(rule);
            // Adds 2 px of space above every section header.
            _cardBody.AddChild(new Control { CustomMinimumSize = new Vector2(0, 2), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            _cardBody.AddChild(row);
        }

        /// <summary>
        /// A caption, a mono value at 24 px (big) or 16 px, and an optional dim note below.
        /// </summary>
        private static Control Readout(string caption, string value, string note, bool big, Color valueColor)
        {
            VBoxContainer v = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(84, 0), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            v.AddThemeConstantOverride("separation", 1);
            v.AddChild(Caps(caption, Dim, 11));
            v.AddChild(Mono(value, valueColor, big ? 24 : 16, true));
            if (!string.IsNullOrEmpty(note)) v.AddChild(Small(new Label { Text = note }, Dim));
            return v;
        }

        /// <summary>
        /// The 110 px key column matches the caption width in Meter and Spark, so values line up
        /// across the card.
        /// </summary>
        private static Control KeyValue(string key, string value, Color valueColor)
        {
            HBoxContainer r = Row(10);
            // Long keys are clipped, not wrapped.
            r.AddChild(Small(new Label { Text = key, CustomMinimumSize = new Vector2(110, 0), ClipText = true }, Dim));
            r.AddChild(Font(new Label { Text = value, SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(240, 0) }, _fTextBold, 16, valueColor));
            return r;
        }

        /// <summary>Caption, a ticked 0..1 bar with an optional threshold mark, and the value text.</summary>
        private static Control Meter(string caption, double frac, string valueText, Color fill, double threshold = double.NaN)
        {
            // NaN becomes 0 and values are clamped to 0..1.
            frac = double.IsNaN(frac) ? 0 : Math.Max(0, Math.Min(1, frac));
            HBoxContainer r = Row(10);
            r.AddChild(Small(new Label { Text = caption, CustomMinimumSize = new Vector2(110, 0), ClipText = true }, Dim));
            Panel track = new Panel { CustomMinimumSize = new Vector2(120, 7), SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            track.AddThemeStyleboxOverride("panel", Flat(Track, TrackEdge, 1));
            ColorRect bar = new ColorRect { Color = fill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            // The fill runs inside a 1 px border over 118 px, so 0.5 fills 59 px.
            track.AddChild(bar); bar.Position = new Vector2(1, 1); bar.Size = new Vector2((float)(118 * frac), 5);
            // Nine ticks divide the 120 px track into tenths, one every 12 px.
            for (int t = 1; t < 10; t++) track.AddChild(new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f), Position = new Vector2(120f * t / 10, 1), Size = new Vector2(1, 5), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            // The threshold tick is 2 px wide and extends past the track. A threshold of 0.6 puts
            // it at x = 71.
            if (!double.IsNaN(threshold))
            {
                ColorRect tick = new ColorRect { Color = Ink, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                track.AddChild(tick); tick.Position = new Vector2((float)(120 * threshold) - 1, -2); tick.Size = new Vector2(2, 11);
            }
            r.AddChild(track);
            // The value text goes dim when the fill colour is Dim, otherwise Ink.
            Label value = Mono(valueText, fill == Dim ? Dim : Ink, 13);
            value.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            value.ClipText = true;
            r.AddChild(value);
            return r;
        }

        /// <summary>Ammo as one dash per round in the magazine, or a plain bar for big magazines.</summary>
        private static Control Pips(int current, int magazine)
        {
            // A plain Control with absolutely positioned children, so its size comes only from
            // CustomMinimumSize.
            Control row = new Control { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            // A zero or negative magazine is treated as 1.
            magazine = Math.Max(1, magazine);
            if (magazine > 30)                  // a big magazine does not fit as dashes
            {
                row.CustomMinimumSize = new Vector2(BarInsetRight, 10);
                ColorRect back = new ColorRect { Color = Track, Size = new Vector2(BarInsetRight, 10), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                row.AddChild(back);
                // The filled part is current / magazine of the bar width, so 45 of 60 fills three
                // quarters.
                row.AddChild(new ColorRect { Color = Ink, Size = new Vector2(BarInsetRight * Math.Max(0, current) / magazine, 10), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
                return row;
            }
            // 11 px per round: 7 rounds need 77 px.
            row.CustomMinimumSize = new Vector2(magazine * 11f, 18);
            for (int i = 0; i < magazine; i++)
            {
                bool on = i < current;
                ColorRect d = new ColorRect { Color = on ? Ink : new Color(TrackEdge, 0.9f), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                // Loaded rounds are tall 18 px dashes; empty ones are 9 px stubs at the bottom.
                row.AddChild(d); d.Position = new Vector2(i * 11f, on ? 0 : 9); d.Size = new Vector2(8, on ? 18 : 9);
            }
            return row;
        }

        /// <summary>
        /// Concentric spread rings — stand, crouch, prone — in one picture, with
        /// the one the shooter is currently in drawn brightest. Radius scales to
        /// the widest ring so the three stay distinguishable whatever the weapon.
        /// </summary>
        private static Control Reticle(double stand, double crouch, double prone, string posture)
        {
            // A 74 px plate centred at 37, 37, the centre that the crosshairs and rings share.
            Panel plate = new Panel { CustomMinimumSize = new Vector2(74, 74), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            StyleBoxFlat sb = new StyleBoxFlat { BgColor = Track, BorderColor = TrackEdge };
            sb.SetBorderWidthAll(1); sb.SetCornerRadiusAll(0);
            plate.AddThemeStyleboxOverride("panel", sb);

            // Cross-hairs — the reticle all three rings are anchored to.
            foreach ((float ax, float ay, float bx, float by) in new[] { (37f, 4f, 37f, 70f), (4f, 37f, 70f, 37f) })
            {
                Line2D line = new Line2D { Points = new[] { new Vector2(ax, ay), new Vector2(bx, by) }, Width = 1, DefaultColor = new Color(TrackEdge, 1) };
                plate.AddChild(line);
            }

            // Rings are scaled to the widest spread, so it always has radius 34.
            double widest = Math.Max(stand, Math.Max(crouch, prone));
            string current = (posture ?? "").ToLowerInvariant();
            foreach ((double spread, string name) in new[] { (stand, "stand"), (crouch, "crouch"), (prone, "prone") })
            {
                // Spreads of 8, 6 and 4 mrad give radii 34, 25.5 and 17. If every spread is zero,
                // each ring is 2 px.
                float radius = widest <= 0 ? 2f : (float)(34 * spread / widest);
                // A ring is active when the lower-cased posture label starts with its name.
                bool active = current.StartsWith(name);
                Line2D ring = new Line2D { Width = active ? 2 : 1, DefaultColor = active ? Accent : new Color(Dim, 0.8f), Closed = true };
                Vector2[] pts = new Vector2[32];
                for (int i = 0; i < 32; i++)
                {
                    double a = i * Math.PI * 2 / 32;
                    pts[i] = new Vector2(37f + radius * (float)Math.Cos(a), 37f + radius * (float)Math.Sin(a));
                }
                ring.Points = pts;
                plate.AddChild(ring);
            }
            // A 3 px dot at the centre marks the point of aim.
            plate.AddChild(new ColorRect { Color = Accent, Position = new Vector2(35.5f, 35.5f), Size = new Vector2(3, 3), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });

            plate.TooltipText = "Spread rings: stand (outer) · crouch · prone (inner). The bright ring is the current posture.";
            plate.MouseFilter = Godot.Control.MouseFilterEnum.Pass;   // hover the rings for the legend
            return plate;
        }

        /// <summary>Caption, a small sparkline of the last samples, and the latest value.</summary>
        private static Control Spark(string caption, List<double> values, Color line, double threshold)
        {
            // Latest value on the right, formatted by PawnCard.Pct.
            HBoxContainer r = Row(10);
            r.AddChild(Small(new Label { Text = caption, CustomMinimumSize = new Vector2(110, 0) }, Dim));
            Panel plate = new Panel { CustomMinimumSize = new Vector2(200, 30), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            StyleBoxFlat sb = new StyleBoxFlat { BgColor = Track, BorderColor = TrackEdge };
            sb.SetBorderWidthAll(1); sb.SetCornerRadiusAll(0);
            plate.AddThemeStyleboxOverride("panel", sb);
            // Three faint lines mark quarters of the 30 px plot height.
            for (int g = 1; g < 4; g++)
                plate.AddChild(new ColorRect { Color = new Color(TrackEdge, 0.55f), Position = new Vector2(1, 30f * g / 4f), Size = new Vector2(198, 1), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            // The threshold line sits at y = 28 - t * 26, so 0 is the plot bottom and 1 is y = 2.
            // A threshold of 0.5 sits at 15.
            if (!double.IsNaN(threshold))
                plate.AddChild(new ColorRect { Color = new Color(Ink, 0.45f), Position = new Vector2(1, (float)(28 - threshold * 26)), Size = new Vector2(198, 1), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            // Values are mapped into a 196 by 26 area over 0..1 and drawn offset 2 px into the
            // plate.
            List<(double, double)> pts = PawnCard.SparkPoints(values, 196, 26, 0, 1);
            if (pts.Count >= 2)
            {
                Line2D trace = new Line2D { Width = 1.6f, DefaultColor = line, Antialiased = true };
                trace.Points = pts.Select(p => new Vector2((float)p.Item1 + 2f, (float)p.Item2 + 2f)).ToArray();
                plate.AddChild(trace);
                (double lx, double ly) = pts[pts.Count - 1];
                // A 3 px dot marks the newest point.
                plate.AddChild(new ColorRect { Color = line, Position = new Vector2((float)lx + 0.5f, (float)ly + 0.5f), Size = new Vector2(3, 3), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            }
            r.AddChild(plate);
            // NaN when there are no values.
            double latest = values.Count > 0 ? values[values.Count - 1] : double.NaN;
            r.AddChild(Small(new Label { Text = PawnCard.Pct(latest) }, Ink));
            return r;
        }

        /// <summary>Dealt and taken per battle as paired columns, with a dot per kill and the battle number below.</summary>
        private static Control BattleChart(List<BattleLine> battles, bool lastIsLive)
        {
            // A fixed 376 by 86 plate with the bar baseline at y = 68.
            Panel plate = new Panel { CustomMinimumSize = new Vector2(376, 86), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            StyleBoxFlat sb = new StyleBoxFlat { BgColor = Track, BorderColor = TrackEdge };
            sb.SetBorderWidthAll(1); sb.SetCornerRadiusAll(0);
            plate.AddThemeStyleboxOverride("panel", sb);

            List<double> vals = new List<double>();
            // Dealt and taken are interleaved and scaled in one call, so both series share the
            // same height scale.
            foreach (BattleLine bl in battles) { vals.Add(bl.Dealt); vals.Add(bl.Taken); }
            // Heights for battle i are at 2i (dealt) and 2i + 1 (taken).
            List<double> hs = PawnCard.BarHeights(vals, 52);
            // Columns split 366 px evenly: 12 battles give 30.5 px each.
            float colW = 366f / Math.Max(1, battles.Count);
            // Bars are a third of a column, held between 3 and 12 px. 30.5 px columns give bars
            // about 10.2 px wide.
            float barW = Math.Max(3f, Math.Min(12f, colW / 3f));
            for (int i = 0; i < battles.Count; i++)
            {
                // Column centre; the dealt bar sits left of it and the taken bar right.
                float cx = 5f + i * colW + colW / 2f;
                float dealt = (float)hs[2 * i], taken = (float)hs[2 * i + 1];
                // Bars grow up from the baseline and are at least 1 px, so a zero still shows.
                plate.AddChild(new ColorRect { Color = Ink, Position = new Vector2(cx - barW - 1f, 68f - dealt), Size = new Vector2(barW, Math.Max(1f, dealt)), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
                plate.AddChild(new ColorRect { Color = Dim, Position = new Vector2(cx + 1f, 68f - taken), Size = new Vector2(barW, Math.Max(1f, taken)), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
                // Up to five kill dots, stacked 6 px apart above the taller bar.
                for (int k = 0; k < Math.Min(5, battles[i].Kills); k++)
                    plate.AddChild(new ColorRect { Color = BadC, Position = new Vector2(cx - 2f, 62f - Math.Max(dealt, taken) - k * 6), Size = new Vector2(4, 4), MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
                // The last column reads "now" when it is the live battle; the others are numbered
                // from 1.
                Label tick = Small(new Label
                {
                    Text = i == battles.Count - 1 && lastIsLive ? "now" : (i + 1).ToString(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Position = new Vector2(cx - colW / 2f, 69f),
                    Size = new Vector2(colW, 16f)
                }, Dim);
                if (_fMono != null) tick.AddThemeFontOverride("font", _fMono);
                tick.AddThemeFontSizeOverride("font_size", 12);
                plate.AddChild(tick);
            }
            return plate;
        }

        /// <summary>
        /// An 8 px colour square followed by its label.
        /// </summary>
        private static Control LegendKey(Color c, string text)
        {
            HBoxContainer r = Row(5);
            r.AddChild(new ColorRect { Color = c, CustomMinimumSize = new Vector2(8, 8), SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter, MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
            r.AddChild(Small(new Label { Text = text }, Dim));
            return r;
        }

        /// <summary>
        /// A bordered text chip. With a tooltip it also shows the tooltip inline, newlines turned
        /// to commas, and passes the mouse on so the tooltip can appear.
        /// </summary>
        private static Control Chip(string text, string tooltip)
        {
            PanelContainer chip = new PanelContainer();
            // Chips without a tooltip ignore the mouse entirely.
            chip.MouseFilter = tooltip == null ? Godot.Control.MouseFilterEnum.Ignore : Godot.Control.MouseFilterEnum.Pass;
            chip.TooltipText = tooltip ?? "";
            StyleBoxFlat pc = Flat(new Color(0f, 0f, 0f, 0f), tooltip == null ? TrackEdge : Dim, 1);
            pc.ContentMarginLeft = pc.ContentMarginRight = 7; pc.ContentMarginTop = pc.ContentMarginBottom = 1;
            chip.AddThemeStyleboxOverride("panel", pc);
            chip.AddChild(Small(new Label { Text = tooltip == null ? text : text + "  ·  " + tooltip.Replace("\n", ", ") }, Ink));
            return chip;
        }

        // ---------------------------------------------------------------- dispatches
        internal static int DispatchCount => _dispatchBox == null || !GodotObject.IsInstanceValid(_dispatchBox) ? 0 : _dispatchBox.GetChildCount(false);

        /// <summary>
        /// Notices stack on their own layer 120, above the bar. OPEN dismisses the notice and then
        /// runs onClick, logging any exception; DISMISS only removes it.
        /// </summary>
        internal static void Dispatch(string kicker, string title, string body, PatchView? patch = null, Action onClick = null)
        {
            try
            {
                Node host = GameUI.Instance;
                if (host == null) return;
                MilStyle.LoadFonts();
                if (_dispatchLayer == null || !GodotObject.IsInstanceValid(_dispatchLayer))
                {
                    _dispatchLayer = new CanvasLayer { Layer = 120, Name = "RankAndFileDispatches" };
                    host.AddChild(_dispatchLayer);
                    _dispatchBox = new VBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                    _dispatchBox.AddThemeConstantOverride("separation", 6);
                    _dispatchLayer.AddChild(_dispatchBox);
                }
                // Removes the oldest notices until fewer than MaxDispatches remain, so adding one
                // never shows more than three.
                while (_dispatchBox.GetChildCount(false) >= MaxDispatches)    // the oldest makes way
                {
                    Node gone = _dispatchBox.GetChild(0, false);
                    _dispatchBox.RemoveChild(gone); gone.QueueFree();
                }

                PanelContainer card = new PanelContainer { MouseFilter = Godot.Control.MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(380, 0) };
                StyleBoxFlat sb = MilStyle.Flat(new Color(0.035f, 0.04f, 0.045f, 0.96f), MilStyle.Accent, 1);
                sb.ContentMarginLeft = sb.ContentMarginRight = 12; sb.ContentMarginTop = sb.ContentMarginBottom = 8;
                card.AddThemeStyleboxOverride("panel", sb);

                HBoxContainer row = new HBoxContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                row.AddThemeConstantOverride("separation", 12);
                card.AddChild(row);

                // An optional badge sits to the left of the text.
                if (patch != null) { Control badge = PatchBadges.Badge(patch.Value, 40, 47); badge.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter; row.AddChild(badge); }

                VBoxContainer copy = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
                copy.AddThemeConstantOverride("separation", 1);
                row.AddChild(copy);
                copy.AddChild(MilStyle.Caps("DISPATCH  ·  " + kicker, MilStyle.Accent, 11));
                copy.AddChild(MilStyle.Font(new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(250, 0) }, MilStyle.TextBold, 18, MilStyle.Ink));
                if (!string.IsNullOrEmpty(body)) copy.AddChild(MilStyle.Font(new Label { Text = body, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(250, 0) }, MilStyle.Text, 14, MilStyle.Dim));

                VBoxContainer acts = new VBoxContainer { SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter };
                acts.AddThemeConstantOverride("separation", 4);
                row.AddChild(acts);
                Button open = new Button { Text = "OPEN", FocusMode = Control.FocusModeEnum.None, TooltipText = "Open the squad panel" };
                MilStyle.Button(open, true);
                open.AddThemeColorOverride("font_color", MilStyle.Accent);
                Button dismissBtn = new Button { Text = "DISMISS", FocusMode = Control.FocusModeEnum.None };
                MilStyle.Button(dismissBtn, true);
                acts.AddChild(open);
                acts.AddChild(dismissBtn);

                // either one dismisses
                void dismiss() { if (!GodotObject.IsInstanceValid(card)) return; card.GetParent()?.RemoveChild(card); card.QueueFree(); }
                // The notice is gone before onClick runs, whether or not onClick throws.
                open.Pressed += () => { dismiss(); try { onClick?.Invoke(); } catch (Exception e) { Log.Warn("[dispatch] open failed: " + e.Message); } };
                dismissBtn.Pressed += dismiss;

                _dispatchBox.AddChild(card);
                PlaceDispatches();
                Log.Info("[dispatch] " + kicker + " — " + title + (string.IsNullOrEmpty(body) ? "" : " — " + body));
            }
            catch (Exception e) { OnceWarn("dispatch", "dispatch failed: " + e.Message); }
        }

        /// <summary>
        /// Pins the stack 16 px from the right edge and 76 px from the top. It places it now and
        /// again after a deferred call, so a new notice's size is counted.
        /// </summary>
        private static void PlaceDispatches()
        {
            void Place()
            {
                if (_dispatchBox == null || !GodotObject.IsInstanceValid(_dispatchBox)) return;
                _dispatchBox.ResetSize();
                // ResetSize shrinks the box to its content first, so the right-edge maths uses the
                // real width.
                _dispatchBox.Position = new Vector2(ScreenWidth() - _dispatchBox.Size.X - 16, 76);
            }
            if (_dispatchBox == null || !GodotObject.IsInstanceValid(_dispatchBox)) return;
            Place();
            // The deferred pass repeats the placement once layout has settled.
            Callable.From(Place).CallDeferred();
        }

        // ---------------------------------------------------------------- palette
        private static readonly Color TileBg = new Color(0.09f, 0.10f, 0.12f, 0.92f), TileEdge = new Color(0.25f, 0.28f, 0.33f, 0.90f);
        /// <summary>
        /// Two or more rank pips use the brighter gold.
        /// </summary>
        private static readonly Color RankPip = new Color(0.85f, 0.70f, 0.30f, 1f), RankPipHigh = new Color(1f, 0.88f, 0.45f, 1f);
        private static readonly Color DraftedEdge = new Color(0.95f, 0.45f, 0.15f, 1f), SelectedEdge = new Color(0.92f, 0.95f, 1f, 1f);
        private static readonly Color DropMarker = new Color(0.92f, 0.95f, 1f, 0.95f);
        private static readonly Color CardOpenTab = new Color(0.3f, 0.38f, 0.5f, 0.95f);

        // The player's own drag order; survives rebuilds.
        internal static List<string> CustomOrder = new List<string>();

        private static readonly List<string> _arranged = new List<string>();       // the strip's current order, for drag maths
        /// <summary>
        /// Parallel to _arranged: filled by BuildTile and BuildGhostTile in build order, and
        /// cleared by Drop.
        /// </summary>
        private static readonly List<(string id, Control tile)> _tiles = new List<(string, Control)>();
        /// <summary>
        /// Squad per id from the last Rebuild; drops use it as their squad lookup.
        /// </summary>
        private static readonly Dictionary<string, string> _squadOf = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Portraits held between HarvestPortraits and adoption in the next Build; FreeHarvest
        /// empties it.
        /// </summary>
        private static readonly Dictionary<string, (SubViewportContainer portrait, string look)> _harvest = new Dictionary<string, (SubViewportContainer, string)>(StringComparer.Ordinal);
        private static int _harvestSize = -1;
        /// <summary>
        /// Survives rebuilds until 30 s pass, a right-click dismisses the ghost, or the id is
        /// living again.
        /// </summary>
        private static readonly Dictionary<string, Ghost> _ghosts = new Dictionary<string, Ghost>(StringComparer.Ordinal);
        /// <summary>
        /// Weak references from the last Build, read by UpdateGhosts to detect deaths.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<Human>> _tileHuman = new Dictionary<string, WeakReference<Human>>(StringComparer.Ordinal);
        /// <summary>
        /// Facts for living members from the last Rebuild. They are the source of ghost facts and
        /// the card's display name.
        /// </summary>
        private static readonly Dictionary<string, ColonistFact> _lastFacts = new Dictionary<string, ColonistFact>(StringComparer.Ordinal);
        /// <summary>
        /// Loaded by Install and saved on each change. Read everywhere, including by the palette
        /// properties.
        /// </summary>
        internal static ColonistBarOptions Opts = new ColonistBarOptions();
        /// <summary>
        /// Keyed weakly by pawn, so entries go away when a pawn object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Human, StrongBox<ulong>> _lastShot = new ConditionalWeakTable<Human, StrongBox<ulong>>();
        private static string _cardPage = "Tactical";
        /// <summary>
        /// The kit key each portrait was drawn for. RefreshTooltips compares against it to decide
        /// on redraws.
        /// </summary>
        private static readonly Dictionary<string, string> _look = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Cleared on every Build, so it only short-cuts lookups between rebuilds.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<Human>> _pawnCache = new Dictionary<string, WeakReference<Human>>(StringComparer.Ordinal);
        /// <summary>
        /// When false, BuildPortrait does nothing and RefreshTooltips skips kit checks.
        /// </summary>
        internal static bool PortraitsEnabled = true;
        /// <summary>
        /// Shared by DiagOnce and OnceWarn, with different key prefixes; never cleared.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        private static readonly string[] Pages = { "Tactical", "Record", "Kit" };
        /// <summary>
        /// Rebuilt with the card frame; StyleTabs styles every entry.
        /// </summary>
        private static readonly Dictionary<string, Button> _pageButtons = new Dictionary<string, Button>();
        /// <summary>
        /// One history per id, kept for the session, including pawns no longer on the bar.
        /// </summary>
        private static readonly Dictionary<string, History> _history = new Dictionary<string, History>(StringComparer.Ordinal);

        /// <summary>
        /// Pawn is null once the pawn object has been collected. OnGhostInput then ignores left
        /// clicks.
        /// </summary>
        private sealed class Ghost { public ColonistFact Fact; public WeakReference<Human> PawnRef; public int Index; public ulong BornMs; public Human Pawn => PawnRef != null && PawnRef.TryGetTarget(out Human h) ? h : null; }

        /// <summary>
        /// Three series of HistoryLen samples, appended together on each sample, so their indices
        /// line up.
        /// </summary>
        private sealed class History
        {
            /// <summary>
            /// Condition samples use the same 1 minus pain measure as the card's condition meter.
            /// </summary>
            public RingSeries Condition = new RingSeries(HistoryLen);
            public RingSeries Suppression = new RingSeries(HistoryLen);
            public RingSeries Discipline = new RingSeries(HistoryLen);
        }
    }
}
