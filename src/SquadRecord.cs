using System;
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>Wire and save-file copy of one squad: who is in it, the captain's standing instructions,
/// the formation, the style, and the unit's battle record. Plain data — no game references.</summary>
public sealed class SquadRecord
{
    public string Id;
    public string Name;
    public string CaptainId;
    public Stance Stance;
    /// <summary>
    /// Line is the default for a record that never set a shape.
    /// </summary>
    public FormationShape Formation = FormationShape.Line; // save copy of the shape
    public bool FormationOff;
    public Doctrine Doctrine;
    public int Hotkey;                   // 0 = unbound
    public int Battles;
    public bool IsVeteran;
    public bool AutoMaintain;
    /// <summary>
    /// Sentinel kit value.
    /// </summary>
    public const int KitAll = -1;
    public readonly List<string> MemberIds = new();
    /// <summary>
    /// Keys compare ordinally: exact, case-sensitive and independent of culture.
    /// </summary>
    public readonly Dictionary<string, int> ForeignCitations = new(StringComparer.Ordinal);
    /// <summary>Replacement kit by rank.</summary>
    public readonly Dictionary<string, int> Kit = new(StringComparer.Ordinal);
    public string CustomDoctrineId;
    public string Emblem;
    public string FlagCloth;
    public string FlagTrim;
    public string TrimStyle;
    public string EmblemTint;
    public int EmblemScale, EmblemShift;

    /// <summary>
    /// The parameterless constructor leaves every field at its default. The collections are still
    /// created by their initializers, never null.
    /// </summary>
    public SquadRecord() { }

    public SquadRecord(string id, string name) { Id = id; Name = name; }
}
