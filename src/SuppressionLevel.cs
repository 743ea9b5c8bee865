/*
 * Declares three suppression levels with integer values rising in declared order: Calm 0, Shaken
 * 1, Pinned 2.
 */
using Godot;

#nullable enable
namespace RankAndFile;

public enum SuppressionLevel
{
  Calm,
  Shaken,
  Pinned,
}
