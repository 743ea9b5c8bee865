/*
 * Hosts the squad roster as a Godot canvas layer, with at most one roster tracked at a time
 * through static fields. Open asks the supplied delegate for fresh data, builds a wide frame, and
 * draws the layout into it through hosts that send every widget action to Dispatch. When the
 * handler reports a change, Dispatch schedules a deferred reopen with the same delegates, and that
 * reopen replaces the previous canvas. Scroll position carries over only when the rebuilt roster
 * belongs to the same squad.
 */
using System;
using Godot;

namespace RankAndFile;

// ====================================================================
// SquadRosterPanel — the Squad Roster, on the SHARED panel widget set.
//
// Built on <see cref="CaptainSheet.WideFrame"/>, the host the captain's sheet
// uses, so the two read alike.
// ====================================================================
/// <summary>
/// The Godot host.
/// </summary>
public static class SquadRosterPanel
{
    /// <summary>
    /// Canvas layer number passed to the frame builder.
    /// </summary>
    private const int LayerNum = 181;

    /// <summary>
    /// The currently shown canvas, its scroll container, and the squad id it was built for; Open
    /// reads all three to restore scroll on a rebuild.
    /// </summary>
    private static CanvasLayer? _open;
    private static ScrollContainer? _scroll;
    private static string? _openFor;

    /// <param name="build">Produces current data.</param>
    /// <param name="onAction">Performs an action; true → rebuild so it reads back.</param>
    public static void Open(Func<SquadRosterData>? build, Func<string, bool>? onAction)
    {
        CanvasLayer? prior = null;
        try
        {
            int keep = 0;
            float keepFloor = 0f;
            // Scroll offset and minimum height are read only from a live panel, and any failure
            // while reading them just means no restore.
            try
            {
                if (IsOpen && _scroll != null && GodotObject.IsInstanceValid(_scroll))
                {
                    keep = _scroll.ScrollVertical;
                    keepFloor = _scroll.CustomMinimumSize.Y;
                }
            }
            catch { keep = 0; keepFloor = 0f; }

            string? keptFor = _openFor;
            prior = IsOpen ? _open : null;
            // The old canvas is detached from the static state here; every exit path below either
            // frees it or hands it to FitLater.
            _open = null;

            // A null delegate acts as a close: the old panel is freed and nothing is drawn.
            if (build == null)
            {
                if (prior != null && GodotObject.IsInstanceValid(prior)) prior.QueueFree();
                return;
            }

            SquadRosterData? data = null;
            // A throwing or null-returning delegate is logged and treated like a close, not
            // rethrown.
            try { data = build(); }
            catch (Exception ex) { Log.Warn("[roster] build failed: " + ex.Message); }
            if (data == null)
            {
                if (prior != null && GodotObject.IsInstanceValid(prior)) prior.QueueFree();
                return;
            }

            // Switching to a different squad starts at the top instead of keeping the old offset.
            if (keptFor != data.SquadId) { keep = 0; keepFloor = 0f; }

            SceneTree? tree = Engine.GetMainLoop() as SceneTree;
            Window? root = tree?.Root;
            // Without a scene tree nothing can be shown, so the old panel is freed as well.
            if (root == null) { Log.Warn("[roster] no scene tree — cannot open."); if (prior != null && GodotObject.IsInstanceValid(prior)) prior.QueueFree(); return; }

            // No squad → only the header says so. Otherwise a header and three columns.
            CaptainSheet.WideFrame f = CaptainSheet.WideFrame.Build(
                "RankAndFileSquadRoster", LayerNum,
                data.HasSquad ? new[] { 330f, 300f, 380f }
                              : null,
                470f, Close);

            // With a squad, three column widths are given and every column gets a host; without
            // one, the header is the only thing drawn.
            if (data.HasSquad)
                SquadRosterLayout.BuildColumns(
                    new CaptainSheet.GodotPanelHost(f.Top, null, null, null, id => Dispatch(id, build, onAction)),
                    new CaptainSheet.GodotPanelHost(f.Cols[0], null, null, null, id => Dispatch(id, build, onAction)),
                    new CaptainSheet.GodotPanelHost(f.Cols[1], null, null, null, id => Dispatch(id, build, onAction)),
                    new CaptainSheet.GodotPanelHost(f.Cols[2], null, null, null, id => Dispatch(id, build, onAction)),
                    data);
            else
                SquadRosterLayout.Head(
                    new CaptainSheet.GodotPanelHost(f.Top, null, null, null, id => Dispatch(id, build, onAction)),
                    data);

            // The canvas is added to the root deferred, but the static fields point at it right
            // away, so IsOpen is true before it enters the tree.
            root.CallDeferred("add_child", f.Canvas);
            _open = f.Canvas;
            _scroll = f.Scroll;
            _openFor = data.SquadId;

            // The old canvas goes to FitLater together with the saved offset and height, rather
            // than being freed here.
            f.FitLater(keep, prior, keepFloor);
        }
        catch (Exception ex)
        {
            // Any failure is logged, the old panel is freed, and the roster stays closed without
            // an exception reaching the caller.
            Log.Error("[roster] open failed (non-fatal)", ex);
            try { if (prior != null && GodotObject.IsInstanceValid(prior)) prior.QueueFree(); }
            catch { }
        }
    }

    private static void Dispatch(string actionId, Func<SquadRosterData>? build, Func<string, bool>? onAction)
    {
        bool changed;
        // A missing handler counts as no change; a throwing one is logged and skips the rebuild.
        try { changed = onAction != null && onAction(actionId); }
        catch (Exception ex) { Log.Warn("[roster] action '" + actionId + "' threw: " + ex.Message); return; }
        if (!changed) return;
        // The rebuild is deferred so the panel isn't replaced while its own widget callback is
        // still running.
        Callable.From(() => Open(build, onAction)).CallDeferred();
    }

    internal static bool IsOpen => _open != null && GodotObject.IsInstanceValid(_open);

    public static void Close()
    {
        try
        {
            // Only the canvas reference is cleared; the next Open skips the scroll restore because
            // IsOpen is false.
            if (_open == null) return;
            if (GodotObject.IsInstanceValid(_open)) _open.QueueFree();
            _open = null;
        }
        catch { }
    }
}
