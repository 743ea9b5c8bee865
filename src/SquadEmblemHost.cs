using System;
using System.Collections.Generic;
using Godot;
namespace RankAndFile;

/// <summary>
/// The Emblem panel's host: the panel reaches every seam through ONE object of delegates
/// instead of a long list of constructor parameters.
/// </summary>
internal sealed class SquadEmblemHost
{
    /// <summary>
    /// Every seam is a nullable field, so a host fills only what it has, and each must be
    /// null-checked before a call.
    /// </summary>
    public Func<string, string>? SquadName;
    /// <summary>The hand-made emblems as (file, display name, texture).</summary>
    public Func<List<(string file, string name, Godot.Texture2D? tex)>>? Library;
    public Func<string, string>? Current;
    public Action<string, string>? SetEmblem;
    /// <summary>(cloth hex, trim hex) for a squad's flag.</summary>
    public Func<string, (string cloth, string trim)>? FlagColours;
    public Action<string, string, string>? SetFlagColours;
    /// <summary>A squad's current flag composite — the button's live face. Null = the default banner.</summary>
    public Func<string, Godot.Texture2D?>? FlagPreview;
    /// <summary>(trim style, emblem size %, shift down %, emblem colour hex) for a squad's emblem style.</summary>
    public Func<string, (string trim, int size, int down, string? patch)>? EmblemStyle;
    public Action<string, string, int?, int?, string>? SetEmblemStyle;
    /// <summary>What the selector's tile paints for a squad.</summary>
    public Func<string, Godot.Texture2D?>? EmblemIcon;
    /// <summary>
    /// FolderPath, OpenFolder and Rescan are plain delegates with no squad argument, unlike the
    /// per-squad seams above.
    /// </summary>
    public Func<string>? FolderPath;
    public Action? OpenFolder, Rescan;
}
