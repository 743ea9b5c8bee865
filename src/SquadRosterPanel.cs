using System;
using AshForge.ModLoader;
using Godot;
using CaptainSheet;

namespace RankAndFile
{
	/// <summary>
	/// The squad roster as a window of three columns under a head: command and orders,
	/// doctrine, drill and administration, and the member list. Button presses go to the
	/// caller's action handler; a press that changed something reopens the window against
	/// a fresh snapshot.
	/// </summary>
	public static class SquadRosterPanel
	{
		/// <summary>
		/// Canvas layer number handed to WideFrame.
		/// </summary>
		private const int LayerNum = 181;

		// The open window, or null when closed.
		private static CanvasLayer _open;
		// The open window's body scroller, so a redraw keeps its scroll position and height.
		private static ScrollContainer _scroll;
		// Which squad the open window shows.
		private static string _openFor;
		// The action handler of the open window, reused by Redraw.
		private static Func<string, bool> _onAction;

		/// <summary>The id of the squad the open window shows, or null when it is closed.</summary>
		internal static string OpenSquadId { get { return IsOpen ? _openFor : null; } }

		/// <summary>
		/// Redraw the open window from fresh data on the next idle frame, if there is one.
		/// Closed windows are left alone.
		/// </summary>
		internal static void Redraw(Func<SquadRosterData> build)
		{
			if (!IsOpen || build == null) return;
			// The handler is captured now; the deferred reopen re-checks IsOpen because the window
			// may close before idle time.
			var onAction = _onAction;
			Callable.From(() => { if (IsOpen) Open(build, onAction); }).CallDeferred();
		}

		/// <summary>
		/// Open the roster window, replacing any open one. Failures are logged and never thrown.
		/// </summary>
		public static void Open(Func<SquadRosterData> build, Func<string, bool> onAction)
		{
			// Every column's host routes presses through Dispatch with this same build and
			// handler.
			GodotPanelHost HostFor(VBoxContainer box)
			{
				return new GodotPanelHost(box, null, null, null, id => Dispatch(id, build, onAction));
			}

			int keepScroll = 0;
			float openMinY = 0f;
			// Scroll state is read before the old window is replaced; any failure falls back to
			// the top and the natural height.
			try { if (IsOpen && _scroll != null && GodotObject.IsInstanceValid(_scroll)) { keepScroll = _scroll.ScrollVertical; openMinY = _scroll.CustomMinimumSize.Y; } } catch { keepScroll = 0; openMinY = 0f; }
			// Captured before _openFor is overwritten below, to compare against the new squad.
			string openSquad = _openFor;
			var prev = IsOpen ? _open : null;
			// Cleared first, so a failure at any later step leaves the roster reported as closed.
			_open = null;
			try
			{
			// A missing builder, or one that fails or returns null, closes the old window rather
			// than leaving it stale.
			if (build == null) { if (prev != null && GodotObject.IsInstanceValid(prev)) prev.QueueFree(); return; }
			SquadRosterData data = null;
			try { data = build(); } catch (Exception e) { Log.Warn("[roster] build failed: " + e.Message); }
			if (data == null) { if (prev != null && GodotObject.IsInstanceValid(prev)) prev.QueueFree(); return; }
			// A different squad starts at the top and at its own height.
			if (openSquad != data.SquadId) { keepScroll = 0; openMinY = 0f; }

			SceneTree tree = Engine.GetMainLoop() as SceneTree;
			Node host = (tree != null) ? tree.Root : null;
			if (host == null) { Log.Warn("[roster] no scene tree — cannot open."); if (prev != null && GodotObject.IsInstanceValid(prev)) prev.QueueFree(); return; }
			WideFrame w = WideFrame.Build("RankAndFileSquadRoster", LayerNum,
				data.HasSquad ? new[] { 330f, 300f, 450f } : null, 470f, Close);
			if (data.HasSquad)
				SquadRosterLayout.BuildColumns(HostFor(w.Top), HostFor(w.Cols[0]),
					HostFor(w.Cols[1]), HostFor(w.Cols[2]), data);
			else SquadRosterLayout.Head(HostFor(w.Top), data);

			// Deferred, so the canvas joins the tree on idle time rather than during a button
			// callback.
			host.CallDeferred("add_child", w.Canvas);
			// The static state changes only after the new window is fully built.
			_open = w.Canvas;
			_scroll = w.Scroll;
			_openFor = data.SquadId;
			_onAction = onAction;
			// Fit the new window, keeping the scroll position and replacing the previous one.
			w.FitLater(keepScroll, prev, openMinY);
			}
			catch (Exception e)
			{
				// Clean up the old window so the player isn't left with an empty panel.
				Log.Error("[roster] open failed (non-fatal)", e);
				try { if (prev != null && GodotObject.IsInstanceValid(prev)) prev.QueueFree(); } catch { }
			}
		}

		/// <summary>
		/// Fires an action from a button. If it reports a change, re-open the panel in a fresh
		/// build-run so the rows and counts update. Never let an exception escape.
		/// </summary>
		private static void Dispatch(string actionId,
			Func<SquadRosterData> build, Func<string, bool> onAction)
		{
			bool changed;
			// A missing handler counts as "nothing changed".
			try { changed = onAction != null && onAction(actionId); }
			catch (Exception e) { Log.Warn("[roster] action '" + actionId + "' threw: " + e.Message); return; }
			// Presses that change nothing leave the window as it is, with no rebuild.
			if (!changed) return;
			// Re-open against the fresh snapshot on the next idle frame, outside the click.
			Callable.From(() => Open(build, onAction)).CallDeferred();
		}

		/// <summary>
		/// The reference can outlive the node after QueueFree, so validity is checked as well as
		/// null.
		/// </summary>
		internal static bool IsOpen { get { return _open != null && GodotObject.IsInstanceValid(_open); } }

		/// <summary>
		/// Dev driver: push a pointer move, press and release at the centre of the button
		/// that carries an action id.
		/// </summary>
		internal static string DevClick(string actionId)
		{
			if (!IsOpen) return "the roster is closed";
			Button b = FindByAction(_open, actionId);
			if (b == null) return "no button for " + actionId;
			Viewport vp = b.GetViewport();
			Vector2 pos = b.GetGlobalRect().GetCenter();
			// The motion comes first so the button sees hover before the press. The release
			// carries no button mask because nothing is held after it.
			vp.PushInput(new InputEventMouseMotion { Position = pos, GlobalPosition = pos });
			vp.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
				Position = pos, GlobalPosition = pos, ButtonMask = MouseButtonMask.Left });
			vp.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
				Position = pos, GlobalPosition = pos });
			return "clicked at " + pos;
		}

		/// <summary>
		/// Dev driver: move the pointer onto one entry of the open choice list and, with
		/// click, press it.
		/// </summary>
		internal static string DevChoice(string label, bool click)
		{
			PopupMenu m = CaptainSheet.GodotPanelHost.OpenChoices;
			if (m == null || !GodotObject.IsInstanceValid(m) || !m.Visible) return "no list open";
			int idx = -1;
			for (int i = 0; i < m.ItemCount; i++)
				if (m.GetItemText(i).Equals(label, StringComparison.OrdinalIgnoreCase) && !m.IsItemSeparator(i)) idx = i;
			if (idx < 0) return "no entry " + label;
			// Assumes 8 px of padding above and below the items. Example: height 116 and 5 items
			// give rows 20 high, so item 2 is aimed at y = 8 + 2.5 × 20 = 58.
			float rowH = (m.Size.Y - 16f) / m.ItemCount;
			Vector2 local = new Vector2(m.Size.X / 2f, 8f + (idx + 0.5f) * rowH);
			Node parent = m.GetParent<Node>(); Viewport outer = parent.GetViewport();
			// An embedded popup takes input through its parent's viewport, offset by its position;
			// otherwise it is its own window and takes local coordinates.
			bool contained = outer.GuiEmbedSubwindows;
			Viewport vp = contained ? outer : (Viewport)m;
			Vector2 pos = contained ? local + m.Position : local;
			vp.PushInput(new InputEventMouseMotion { Position = pos, GlobalPosition = pos });
			if (click)
			{
				vp.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
					Position = pos, GlobalPosition = pos, ButtonMask = MouseButtonMask.Left });
				vp.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
					Position = pos, GlobalPosition = pos });
			}
			return (click ? "clicked " : "moved to ") + pos + (contained ? " (embedded)" : " (own window)");
		}

		private static Button FindByAction(Node n, string actionId)
		{
			var b = n as Button;
			// Buttons are matched by their "raf_roster_action" meta; the search is depth-first and
			// returns the first hit.
			if (b != null && b.HasMeta("raf_roster_action") && (string)b.GetMeta("raf_roster_action") == actionId) return b;
			foreach (Node c in n.GetChildren(false)) { Button f = FindByAction(c, actionId); if (f != null) return f; }
			return null;
		}

		/// <summary>Close the roster panel if it is open.</summary>
		public static void Close()
		{
			// QueueFree frees at the end of the frame, and _open is cleared at once, so IsOpen
			// turns false immediately.
			try { if (_open == null) return; if (GodotObject.IsInstanceValid(_open)) _open.QueueFree(); _open = null; }
			catch { }
		}
	}
}
