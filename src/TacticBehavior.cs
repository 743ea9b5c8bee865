using Godot;

#nullable enable
namespace RankAndFile;

/// <summary>
/// Ok is zero, so a default or unassigned TacticStatus reads as success.
/// </summary>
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

/// <summary>
/// A panel row: what a tactic is, and why it is or isn't callable now.
/// </summary>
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
