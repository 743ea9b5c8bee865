using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>What the squad panel is handed: the squads' columns, with every action as a
    /// callback so the panel only draws.</summary>
    internal sealed class SquadPanelHost
    {
        /// <summary>
        /// Each member may be left null; callers are expected to invoke these members with
        /// ?.Invoke.
        /// </summary>
        public Func<List<PanelColumn>> Columns;
        public Func<int> KitMatches;
        public Func<string, int> KitMatchesFor;       // ...for one squad
        /// <summary>
        /// An empty squadId sends the pawn to no squad.
        /// </summary>
        public Action<string, string> Move;           // pawnId, squadId|""
        public Action Create;
        public Action<string, string> Rename;         // squadId, name
        public Action<string, int, string> RenameHonour;          // squadId, rank level, new name
        /// <summary>
        /// Per squad id: the standard's status line, whether the squad flies its own, and whether one can be claimed.
        /// </summary>
        public Func<string, (string text, bool owned, bool available)> StandardStatus;
        public Func<string, string> ClaimStandard;
        public Func<string, string> ReleaseStandard;
        public Func<string, (string label, Godot.Texture2D tex)> EmblemOf;   // squadId -> (current emblem's label, its icon)
        public Action<string> OpenEmblemEditor;       // squadId: open the flag editor over the panel
        public Action<string> Disband;
        public Action<string, string> MakeLeader;     // pawnId, squadId
        public Action<string> OpenDetail;             // squadId
        public Action<string> SelectPawn;             // pawnId
        public Action<string> SelectSquad;            // squadId
        public Func<string, string, (int Want, int Have, int Need, int Stock)> KitStatus;
        public Action<string, string, int> SetKit;    // squadId, slot, count
        public Func<string, string> IssueKit;
        public Func<string, (string now, string eye, string rep, string step)> DoctrinePreview;
        /// <summary>
        /// dir is -1 or +1 and steps back or forward through the doctrines.
        /// </summary>
        public Action<string, int> CycleDoctrine;     // squadId, dir (-1/+1)
        public Func<string, string> IssueDoctrine;
        public Func<string, bool> AutoMaintainOf;     // squadId
        public Action<string> ToggleAutoMaintain;     // squadId
        /// <summary>
        /// One call returns the whole drill state, so the panel reads it in a single fetch.
        /// </summary>
        public Func<(bool Active, string Summary, DrillFocus Focus, string Why, bool Eligible)> DrillState;
        public Action<int> CycleDrillFocus;           // dir
        public Func<string, string> DrillNow;
        public Func<string> EndDrill;
        public Func<string, CustomDoctrine> CustomOf; // squadId
        public Func<string, string> NewCustom;        // squadId
        /// <summary>
        /// Each entry carries an item id and a display name, along with the count in stock.
        /// </summary>
        public Func<List<(string id, string label, int stock)>> WeaponChoices;
        public Func<List<(string id, string label, int stock)>> ApparelChoices;
        public Action<string> CustomChanged;
        public Func<string, string> ItemLabel;        // item def -> display label
        public Action<string> DeleteCustom;
        public Action OpenHistory;
        public Action OpenBounties;
    }
}
