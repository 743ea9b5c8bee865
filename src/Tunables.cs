/*
 * Declares two selection toggles as mod settings, and each change pushes their values into static
 * flags that other code reads.
 */
namespace RankAndFile
{
	/// <summary>
	/// The two squad-selection conveniences, bound from the mod's settings.
	/// </summary>
	internal static class SquadTunables
	{
		/// <summary>
		/// Both flags start true and stay true until Apply overwrites them.
		/// </summary>
		public static bool DragBox = true;
		public static bool SelectAll = true;
	}

	internal static class SquadSettings
	{
		private static AshForge.ModLoader.ModSetting _dragBox, _selectAll;

		public static void Declare(AshForge.ModLoader.ModContext ctx)
		{
			try
			{
				_dragBox = ctx.AddToggle("drag_box", "Drag-box selection", true,
					"Click and drag to select every colonist inside the box.", Apply);
				_selectAll = ctx.AddToggle("select_all", "Ctrl+A selects all colonists", true,
					"Press Ctrl+A to select every colonist on the map.", Apply);
			}
			catch (System.Exception e) { Log.Warn("[squad] settings not declared (both stay on): " + e.Message); }
			// Apply runs even if declaring failed; the null settings then fall back to true,
			// keeping both features on.
			Apply();
		}

		private static void Apply()
		{
			SquadTunables.DragBox = _dragBox?.Bool ?? true;
			SquadTunables.SelectAll = _selectAll?.Bool ?? true;
		}
	}

}
