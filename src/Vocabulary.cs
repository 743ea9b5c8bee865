/*
 * Shared vocabulary for the mod: enums, field-only data structs, two holders of string constants,
 * and the IPanelBuilder interface that panels are described through. The structs are value types,
 * so assignment copies them, and default(T) leaves their strings null, numbers zero and bools
 * false. HistoryKind is persisted as an integer: UnitHistory writes (int)Kind and reads a value
 * back only when Enum.IsDefined accepts the number.
 */
namespace RankAndFile
{
    using System.Collections.Generic;

    /// <summary>
    /// Implicit values start at None = 0, so an unset Activity field reads as None.
    /// </summary>
    public enum Activity { None, Idle, Sleeping, Fighting }

    public enum AwardKind { Ribbon, Medal, Patch, Honour }

    /// <summary>
    /// None is 0 and sits below Citation, so an unset tier reads as no award.
    /// </summary>
    public enum AwardTier { None, Citation, Commendation, Cross }

    /// <summary>
    /// Standing is a plain int with no range enforced here. default(AwardingFaction) has a null
    /// FactionId and the FormalMilitary archetype.
    /// </summary>
    public struct AwardingFaction
    {
        public string FactionId;
        public FactionArchetype Archetype;
        public int Standing;
        public bool AcceptsRelationshipChange;
        public bool PresentOnMap;
    }

    public struct BarPawn
    {
        public string Id;
        public string SquadId;
        public string Name;
        public int RankOrder;
    }

    public struct BattleLine
    {
        public double Dealt;
        public double Taken;
        public int Kills;
        public int Downs;
    }

    public static class BerserkState
    {
        /// <summary>
        /// String identifiers are kept as constants so every caller uses the same spelling. Nothing
        /// here checks that the values match wherever they are looked up.
        /// </summary>
        public const string Dec = "RankAndFile_StandaloneBerserk";
        public const string WorkerClass = "RankAndFile.MentalStateWorker_Berserk";
    }

    public enum BountyStatus { Open, Claimed }

    public enum BreakOutcome { Hold, Flee, Berserk }

    public struct BreakSweep
    {
        public int Checked;
        public int Held;
        public int Fled;
        public int Berserked;
    }

    public enum CardTone { Normal, Muted, Good, Warn, Bad }

    public enum ChipAlert { None, Wounded, Breaking, Downed, Dead }

    /// <summary>
    /// Alert defaults to ChipAlert.None, so a chip built without setting it carries no alert.
    /// </summary>
    public struct ChipView
    {
        public string AgentId;
        public string Name;
        public string FullName;
        public bool IsCaptain;
        public bool IsDrillMaster;
        public bool IsSecond;
        public bool Selected;
        public ChipAlert Alert;
    }

    public struct ColonistFact
    {
        public string AgentId;
        public string Name;
        public string FullName;
        public string SquadId;
        public bool IsCaptain;
        public bool IsDrillMaster;
        public bool IsSecond;
        public bool Selected;
        public bool Dead;
        public bool Downed;
        public bool Breaking;
        public double Health01;
        public bool Drafted;
        public double Mood;
        public double WorkSpeed;
        public int RankLevel;
        public int RankPips;
        public string RankName;
        public string SquadName;
    }

    public enum ColoursState { None, Standing, Lost }

    public enum CommissionDeed { None, OfficerKill, HeldThroughRout, SurvivedPinned }

    public struct CommissionFacts
    {
        public string Id;
        public string Name;
        public Rank Rank;
        public bool Alive;
        public bool Standing;
        public bool Broke;
        public bool Pinned;
        public bool KilledEnemyOfficer;
        public int SquadOthers;
        public int OthersLost;
    }

    public enum CoverAction { None, Move, GoProneHere }

    public enum CoverPosture { Stand, Crouch, Prone }

    public enum Doctrine { Assault, Marksman, Breach }

    public struct DoctrineMember
    {
        public string Id;
        public string OrderedPrimary;
        public bool KitHolder;
        public double CurrentRange;
    }

    public enum DrillFocus { Melee, Marksmanship, Combined, FireAndCover }

    /// <summary>
    /// Ok is the first member and so equals 0, which means default(DrillStatus) reads as success.
    /// The same holds for PerkStatus, PromoteStatus, RespecStatus and TacticStatus.
    /// </summary>
    public enum DrillStatus
    {
        Ok,
        NoDrillMaster,
        MasterNotEligible,
        NoTrainees,
        AlreadyRunning,
        FocusLocked,
    }

    public struct EngagementReport
    {
        public bool Won;
        public bool AlliedUnitsPresent;
        public bool DefendedAlliedSite;
        public int FriendlyStrength;
        public int FriendlyCasualties;
        public bool StandardHeld;
        public int EnemyOfficersCaptured;
        public int EnemyOfficersExecuted;
        public bool PlayerCaptainSurvived;
        public bool AlliedOfficerSurvived;
        public bool MajorFight;
        public int HostileStrength;
    }

    public enum EnlistedGrade { Private, PrivateFirstClass, LanceCorporal }

    public enum FactionArchetype { FormalMilitary, Pragmatic, Ideological }

    public enum ForeignDeed
    {
        None,
        DefendedAlliedSite,
        JointOperation,
        CleanConduct,
        SustainedCooperation,
        SharedGlory,
        ReleasedOfficer,
    }

    public enum FormationShape { Wedge, Line, Column, Loose }

    public enum GatedFeature
    {
        SpecialistDrills,
        FireAndCover,
        TrainingGround,
        CustomDoctrines,
        AutoMaintain,
        KitSlots,
        FieldIntelligence,
    }

    public struct GuardedAreaPresence
    {
        public string FactionId;
        public int OurCombatantsInside;
    }

    /// <summary>
    /// Stored by number in the history wire format, so each member's position is part of the save
    /// format. Appending keeps old saves readable, while inserting or reordering makes existing
    /// lines decode as different kinds. A number with no member is dropped on load.
    /// UnitHistory.Line handles every listed kind, and any other value falls to its default branch,
    /// which returns only the detail text.
    /// </summary>
    public enum HistoryKind
    {
        Formed,
        Battle,
        Graduated,
        WipedOut,
        Disbanded,
        Renamed,
        CaptainLost,
        PatchEarned,
        Decorated,
        StandardTaken,
        StandardLost,
        FieldCommission,
        ColoursTaken,
    }

    /// <summary>
    /// Describes a panel as calls with no return values, leaving the drawing to the implementation.
    /// Optional parameters are compiled into each call site, so changing a default here needs
    /// callers rebuilt: Note uses kind Info; Banner uses badge null, pips 0 and insignia Rank.None;
    /// Choice and ActionButton use enabled true with no reason.
    /// </summary>
    public interface IPanelBuilder
    {
        void Header(string text);
        void SubHeader(string text);
        void Row(string label, string value);
        void Meter(string label, double fraction01, string caption);
        void Note(string text, NoteKind kind = NoteKind.Info);
        void PromoteButton(Rank rank, bool enabled, string disabledReason);
        void Perk(string perkId, string label, bool taken, bool staged, bool takeable, string disabledReason);
        void ActionBar(string caption, string[] actionIds, string[] labels, bool[] enabled, int primary);
        void TacticButton(string tacticId, string label, bool enabled, string disabledReason, int slot, double commandCost);
        void Banner(string eyebrow, string title, string badge = null, int pips = 0, Rank insignia = Rank.None);
        void Readouts(string[] captions, string[] values, string[] notes);
        void Choice(string label, string value, string actionId, bool enabled = true, string disabledReason = null);
        void Member(string actionId, string tag, string name, string summary, double discipline01, bool isCaptain);
        void ActionButton(string actionId, string label, bool enabled = true, string disabledReason = null);
        void Separator();
    }

    public struct KitIssue
    {
        public string PawnId;
        public string KindId;
        public string DecName;
    }

    public struct KitMember
    {
        public string Id;
        public bool IsLeader;
        /// <summary>
        /// Carries is a reference inside a value type. Copying a KitMember copies the reference, so
        /// both copies share one set, and on a default instance it is null.
        /// </summary>
        public HashSet<string> Carries;
    }

    public struct KitStock
    {
        public string KindId;
        public string DecName;
        public int Available;
    }

    public struct MemberFacts
    {
        public string Id;
        public string Name;
        public bool Alive;
        public bool Standing;
        public bool DownedThisFight;
        public bool IsCaptain;
        public bool KilledEnemyOfficer;
        public int TotalKills;
        public double LongestKillTiles;
    }

    /// <summary>
    /// Fine is 0, so a default MoodState reads as Fine rather than Unknown; Unknown has to be set
    /// explicitly.
    /// </summary>
    public enum MoodState { Fine, Low, Breaking, Unknown }

    public enum NeedLevel { Fine, Low, Critical }

    public enum NoteKind { Info, Good, Warn }

    public static class OfficerKit
    {
        public const string OfficerTraitDec = "RankAndFile_EnemyOfficer";
        public const string GuardTraitDec = "RankAndFile_EliteGuard";
    }

    /// <summary>
    /// A default PanelPawn has Grade Private, DrillFocus Melee, RankOrder 0 and Drilled false.
    /// </summary>
    public struct PanelPawn
    {
        public string Id;
        public string Name;
        public string RankName;
        public int RankOrder;
        public bool IsOfficer;
        public EnlistedGrade Grade;
        public bool Drilled;
        public DrillFocus DrillFocus;
        public double DrillHours;
    }

    /// <summary>
    /// Veteran is value 0, and it is the kind the history window uses for its KIA badges.
    /// </summary>
    public enum PatchKind
    {
        Veteran,
        ForeignService,
        Unbroken,
        NoOneLeftBehind,
        Holdfast,
        DrilledUnit,
        Tree,
    }

    /// <summary>
    /// The history window fills Kind, Name, Earned, Mark and Detail for its roll-of-honour badge
    /// and leaves Id and Reason null.
    /// </summary>
    public struct PatchView
    {
        public string Id;
        public PatchKind Kind;
        public string Name;
        public string Detail;
        public string Mark;
        public bool Earned;
        public string Reason;
    }

    public enum PatientState { Down, Up, Dead }

    public enum PerkStatus
    {
        Ok,
        NotFound,
        InvalidPerk,
        NoPoints,
        LevelTooLow,
        PrereqMissing,
        AlreadyTaken,
    }

    public struct PerkView
    {
        public string Id;
        public string Name;
        public string TreeId;
        public string TreeName;
        public bool Taken;
        public bool Staged;
        public bool Takeable;
        public string Reason;
    }

    public struct PromoteOption
    {
        public Rank Rank;
        public bool Enabled;
        public string Reason;
    }

    public enum PromoteStatus
    {
        Ok,
        InvalidRank,
        CaptainCapReached,
        CaptainResearchLocked,
        LowerTierCapReached,
        NotFound,
        LieutenantCapReached,
        LevelTooLow,
    }

    /// <summary>
    /// Values run from None = 0 to StaffSergeant = 6 in declaration order, so Lieutenant (5) and
    /// StaffSergeant (6) sit numerically above Commander (4). default(Rank) is None, which Banner
    /// uses as its no-insignia default.
    /// </summary>
    public enum Rank
    {
        None,
        Corporal,
        Sergeant,
        Captain,
        Commander,
        Lieutenant,
        StaffSergeant,
    }

    public enum RespecStatus
    {
        Ok,
        NotFound,
        InvalidPerk,
        NotTaken,
        InFight,
        Cooldown,
    }

    public struct RibbonView
    {
        public string MedalId;
        public string Label;
        public string FactionId;
        public int Tier;
        public bool Inherited;
        public bool Active;
    }

    public enum Role { None, DrillMaster }

    /// <summary>
    /// The default Stance is Hold (0). Likewise, when a field is never set, FormationShape defaults
    /// to Wedge, Doctrine to Assault and CoverPosture to Stand.
    /// </summary>
    public enum Stance { Hold, Advance, Skirmish, Bounding, Turtle, Ambush }

    /// <summary>
    /// Calm is 0, so an unset suppression level reads as calm.
    /// </summary>
    public enum SuppressionLevel { Calm, Shaken, Pinned }

    public enum TacticStatus
    {
        Ok,
        NotOfficer,
        UnknownTactic,
        RankTooLow,
        OnCooldown,
        NotEnoughCommand,
        Refused,
    }

    public struct TacticView
    {
        public string Id;
        public string Name;
        public bool Enabled;
        public string Reason;
        public double CommandCost;
        public int Slot;
        public string Key;
    }
}
