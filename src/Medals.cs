using Ascent.Api;
using Godot;

namespace RankAndFile;

/// A medal the pilot has earned, kept as data so it survives a save/load.
public sealed class AwardRecord {
  /// <summary>
  /// Together with MedalId and Tier, this names the award being recorded.
  /// </summary>
  public string FactionId;       // the faction that awarded it
  public string MedalId;
  public int    Tier;
  /// <summary>
  /// The game tick the award was granted at.
  /// </summary>
  public long   GrantedTick;
  /// True when the award was carried over rather than granted in play.
  public bool   Inherited;
  /// <summary>
  /// The JSON loader needs a constructor with no arguments.
  /// </summary>
  public AwardRecord() { } // JSON
  public AwardRecord(string factionId, string medalId, int tier, long grantedTick,
                     bool inherited = false) {
    FactionId = factionId; MedalId = medalId; Tier = tier; GrantedTick = grantedTick;
    Inherited = inherited;
  }
}

/// A medal from another faction's medal tree.
public sealed class ForeignMedal {
  public string MedalId;
  public string Label;
  public FactionArchetype Archetype;
  /// <summary>
  /// Defaults to Cross unless it is set after the constructor runs.
  /// </summary>
  public AwardTier Ceiling = AwardTier.Cross;
  /// The mod that must be loaded for this medal to exist.
  public string RequiresModId;
  public bool PresenceGated;
  public int StandingFloor;
  public int SurgeValue;
  public double SurgeDays;
  public bool MaterielCache;
  public string TraitDecName;
  /// <summary>
  /// Only the ID, label and archetype are set here; the other fields keep their defaults until
  /// assigned.
  /// </summary>
  public ForeignMedal(string medalId, string label, FactionArchetype archetype) {
    MedalId = medalId; Label = label; Archetype = archetype;
  }
}
