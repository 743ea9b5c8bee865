/*
 * Declares six stances; each takes its integer value from declaration order, starting with Hold at
 * 0.
 */
using Godot;

#nullable enable
namespace RankAndFile;

public enum Stance
{
  Hold,
  Advance,
  Skirmish,
  Bounding,
  Turtle,
  Ambush,
}
