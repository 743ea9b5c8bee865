using System;

namespace RankAndFile
{
    // SETTLEMENT RESEARCH GATES
    //
    // The research nodes Rank & File adds, and which feature each one opens.
    // A feature that no node names is always open.
    public static class ResearchGates
    {
        public const string DrillRegimen       = "RankAndFile_DrillRegimen";
        public const string FireAndMovement    = "RankAndFile_FireAndMovement";
        public const string QuartermasterCorps = "RankAndFile_QuartermasterCorps";
        public const string SupportWeapons     = "RankAndFile_SupportWeapons";
        public const string FieldIntelligence  = "RankAndFile_FieldIntelligence";

        // Whether a node has been researched; used by the overloads without a callback.
        public static System.Func<string, bool> Done;

        public static readonly string[] Nodes =
        {
            DrillRegimen, FireAndMovement, QuartermasterCorps, SupportWeapons, FieldIntelligence
        };

        // What a node reads like to the player.
        public static string LabelOf(string node)
        {
            switch (node)
            {
                case DrillRegimen:         return "Drill Regimen";
                case FireAndMovement:      return "Fire and Movement";
                case QuartermasterCorps:   return "Quartermaster Corps";
                case SupportWeapons:       return "Support Weapons";
                case FieldIntelligence:    return "Field Intelligence";
                default:                   return node;
            }
        }

        // A feature with no node is open; otherwise it is open only once its node is done.
        public static bool IsOpen(GatedFeature f, System.Func<string, bool> done)
        {
            string node = NodeFor(f);
            if (node == null) return true;
            // A missing or throwing callback counts as not researched, so a gated feature stays
            // closed.
            try { return done != null && done(node); }        // unresearched by default
            catch              { return false; }
        }

        // The bridge: which node unlocks which feature. Null means the feature
        // is the design's baseline and no research opens it.
        public static string NodeFor(GatedFeature f)
        {
            switch (f)
            {
                case GatedFeature.SpecialistDrills: return DrillRegimen;
                case GatedFeature.TrainingGround:   return DrillRegimen;
                case GatedFeature.FireAndCover:     return FireAndMovement;

                case GatedFeature.CustomDoctrines:      return QuartermasterCorps;
                case GatedFeature.AutoMaintain:         return QuartermasterCorps;

                case GatedFeature.KitSlots:             return SupportWeapons;

                case GatedFeature.FieldIntelligence: return FieldIntelligence;

                default: return null;
            }
        }

        /// <summary>
        /// While Done is unset, every gated feature reads as closed.
        /// </summary>
        public static bool IsOpen(GatedFeature f) { return IsOpen(f, Done); }

        // Why a feature is closed, or null when it is open.
        public static string Locked(GatedFeature f, System.Func<string, bool> done)
        {
            if (IsOpen(f, done)) return null;
            // NodeFor is never null here, because a feature with no node is always open and
            // returned above.
            return "Research " + LabelOf(NodeFor(f)) + " first";
        }

        public static string Locked(GatedFeature f) { return Locked(f, Done); }

        // Which feature a drill focus needs. Combined needs none.
        public static GatedFeature? FeatureFor(DrillFocus focus)
        {
            switch (focus)
            {
                case DrillFocus.FireAndCover: return GatedFeature.FireAndCover;
                case DrillFocus.Combined: return null;
            }
            // Every focus other than these two needs the specialist drills feature.
            return GatedFeature.SpecialistDrills;
        }

        public static bool FocusOpen(DrillFocus focus, System.Func<string, bool> done)
        {
            GatedFeature? f = FeatureFor(focus);
            return !f.HasValue || IsOpen(f.Value, done);
        }

        // Why a drill focus is closed, or null when it is open.
        public static string FocusLocked(DrillFocus focus, System.Func<string, bool> done)
        {
            GatedFeature? f = FeatureFor(focus);
            return f.HasValue ? Locked(f.Value, done) : null;
        }
    }
}
