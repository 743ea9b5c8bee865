using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Example;
using Godot;
using Xunit;

namespace RankAndFile.Tests;

/// Standards, rally masts and the command post; squad emblems and flag colours; enemy colours.
/// Driven through the example's lines on Cora and Dov (borrowed from the squads area: each test
/// disbands, demotes, undrafts and takes down what it set up) and a raid of its own.
public class StandardsTests
{
    public StandardsTests() => Game.Fresh();

    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);
    static Map Home => World.Active.HomeMap;
    static IEnumerable<StaticEntity> Structures(string dec) => Home.GetSpawnedEntities<StaticEntity>().Where(e => e.Dec?.DecName == dec);
    static string Sq(string log) => Regex.Match(log, @"created (Squad \d+)").Groups[1].Value;

    // Cora (a sergeant) and Dov in a squad of their own.
    static string Form() => Sq(Game.Run("select Cora", "dev Promote selected: Sergeant", "select Cora Dov", "dev New squad from selection"));

    static void CleanUp(params string[] decs)
    {
        foreach (var dec in decs)
            foreach (var e in Structures(dec).ToList()) e.Destroy();
        foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList()) { if (!h.Health.IsDead) h.Health.Kill(); h.Destroy(); }
        foreach (var n in new[] { "Cora", "Dov" })
        {
            var h = Pawn(n);
            if (h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            h.Mental.EndMentalState();
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        Game.Run("select", "tick 130");
    }

    // The standard's cloth as painted on its mesh (the emblem tick's texture), or null.
    static Image Cloth(StaticEntity e)
    {
        var node = typeof(MeshRenderer).GetField("RenderNode", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(e.Renderer) as MeshInstance3D;
        return ((node?.MaterialOverride as BaseMaterial3D)?.AlbedoTexture as ImageTexture)?.GetImage();
    }

    [Fact]
    public void PlantedStandardMastAndPostProjectTheAuraLabelTheSquadAndSpeedCommand()
    {
        try
        {
            string sq = Form();
            var cora = Pawn("Cora");
            var r = Game.Run("select Cora", "dev Plant a squad standard here", "dev Raise a command post here", "select Dov", "dev Plant a rally mast here");
            foreach (var n in new[] { "Cora", "Dov" }) Pawn(n).Combat.IsDrafted = true;
            Assert.Contains("[structures] placed squad standard at the selected pawn's position.", r);
            Assert.Contains("[structures] placed command post at the selected pawn's position.", r);
            Assert.Contains("[structures] placed rally mast at the selected pawn's position.", r);
            var std = Structures("RankAndFile_SquadStandard").Single(e => e.PositionWorld.DistanceTo(cora.PositionWorld) < 1);
            Assert.Single(Structures("RankAndFile_CommandHQ"), e => e.PositionWorld.DistanceTo(cora.PositionWorld) < 1);
            Assert.Single(Structures("RankAndFile_RallyMast"), e => e.PositionWorld.DistanceTo(Pawn("Dov").PositionWorld) < 1);

            // The squad panel claims the nearest free standard for the squad.
            Game.Run("select Cora", "tick 1", "click SQUADS");
            var ui = Game.Run("ui");
            int col = Regex.Matches(ui[..ui.IndexOf("[" + sq + "]", StringComparison.Ordinal)], Regex.Escape("[CLAIM NEAREST]")).Count + 1;
            r = Game.Run("click CLAIM NEAREST #" + col, "click CLOSE");
            string key = Regex.Match(r, sq + @" claims the standard at (-?\d+,-?\d+)").Groups[1].Value;
            Assert.NotEmpty(key);
            // Its floating label names the squad over the standard.
            Assert.Contains("(Label)\n  " + sq.ToUpperInvariant() + "\n", Game.Run("tick 40", "ui"));
            // The standard and the mast project the sergeant's aura to his drafted men.
            Assert.Matches(@"projects through \d+/\d+ standard\(s\): .*in range of " + sq, Game.Run("trigger stdproj Cora"));
            // Dov at the standard, his sergeant well out of her own 4.5 m reach: the standard carries it.
            var at = std.PositionWorld;
            Pawn("Cora").PositionWorld = at + new Vector3(0, 0, at.Z > Home.Depth / 2 ? -12 : 12);
            Pawn("Dov").PositionWorld = at + new Vector3(1, 0, 0);
            Assert.Contains("RankAndFile_UnderCommand", Game.Run("tick 15", "pawn Dov"));

            // The command post speeds the regeneration of Command: the same time with it gains more.
            double Gain()
            {
                var before = Regex.Match(Game.Run("select Cora", "tick 1", "ui"), @"COMMAND\n  (\d+) /").Groups[1].Value;
                var after = Regex.Match(Game.Run("tick 120", "ui"), @"COMMAND\n  (\d+) /").Groups[1].Value;
                return double.Parse(after) - double.Parse(before);
            }
            Game.Run("dev Demote / retire selected", "select Cora", "dev Promote selected: Sergeant");
            double withPost = Gain();
            foreach (var e in Structures("RankAndFile_CommandHQ").ToList()) e.Destroy();
            Game.Run("dev Demote / retire selected", "select Cora", "dev Promote selected: Sergeant");
            double without = Gain();
            Assert.True(withPost > without, $"with the post {withPost}, without {without}");
            Assert.Contains("released the standard at " + key, Game.Run("trigger releasestd Cora"));
        }
        finally { CleanUp("RankAndFile_SquadStandard", "RankAndFile_RallyMast", "RankAndFile_CommandHQ"); }
    }

    [Fact]
    public void AStandardLostInBattleShakesTheSquad()
    {
        try
        {
            string sq = Form();
            Game.Run("select Cora", "dev Plant a squad standard here", "trigger claimstd Cora", "dev Spawn a raid");
            // The standard falls while the raiders are on the map (the mod's schedule sees it at its next pass).
            foreach (var e in Structures("RankAndFile_SquadStandard").ToList()) e.Destroy();
            var r = Game.Run("tick 120");
            Assert.Contains(sq + " LOST its standard at", r);
            Assert.Contains("STANDARDS · " + sq.ToUpperInvariant() + " — Colours lost", r);
            Assert.Contains("RankAndFile_Mood_StandardLost", Game.Run("pawn Dov"));
        }
        finally { CleanUp("RankAndFile_SquadStandard"); }
    }

    [Fact]
    public void TheEmblemEditorPaintsTheStandardAndImportsOwnEmblems()
    {
        try
        {
            string sq = Form();
            Game.Run("select Cora", "dev Plant a squad standard here");
            var std = Structures("RankAndFile_SquadStandard").Single(e => e.PositionWorld.DistanceTo(Pawn("Cora").PositionWorld) < 1);
            Game.Run("trigger claimstd Cora");
            Assert.Contains("[emblems] editor opened for " + sq, Game.Run("trigger flagpanel Cora"));
            Assert.Contains("[] STAR", Game.Run("ui"));
            // Star on navy cloth: the emblem tick paints the cloth of the standard's own texture.
            Assert.Contains(sq + " takes STAR.", Game.Run("click STAR"));
            Assert.Contains(sq + " flag: cloth 1E2A44", Game.Run("click NAVY #2"));
            Assert.Contains("[emblems] " + sq + " at", Game.Run("tick 30"));
            var img = Cloth(std);
            Assert.Equal(new Color(0x1E / 255f, 0x2A / 255f, 0x44 / 255f), img.GetPixel(25, 30));
            Assert.NotEqual(img.GetPixel(25, 30), img.GetPixel(64, 45)); // the star sits in the middle
            // The SIZE slider dragged to 60%: the tick repaints the cloth with a smaller star.
            Assert.Matches(sq + @" at .*\|60\|0\|", Game.Run("slider SIZE 60", "tick 30"));
            Assert.NotEqual(img.GetData(), Cloth(std).GetData());
            // DEFAULT FLAG puts back the olive cloth.
            Game.Run("click DEFAULT FLAG", "tick 30");
            Assert.Equal(new Color(0x33 / 255f, 0x3A / 255f, 0x36 / 255f), Cloth(std).GetPixel(25, 30));

            // IMPORT YOUR OWN opens the emblem folder; a PNG dropped there shows after RESCAN.
            OS.ShellOpened.Clear();
            Assert.Contains("flash: Emblem folder opened — drop PNGs there", Game.Run("click IMPORT YOUR OWN"));
            string dir = OS.ShellOpened.Single();
            Assert.True(File.Exists(Path.Combine(dir, "README.txt")));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Emblems", "disc.png"), Path.Combine(dir, "my_crest.png"), true);
            Assert.Contains("[] MY CREST", Game.Run("click RESCAN", "ui"));
            Assert.Contains(sq + " takes MY CREST.", Game.Run("click MY CREST", "click CLOSE"));
            File.Delete(Path.Combine(dir, "my_crest.png"));
        }
        finally { CleanUp("RankAndFile_SquadStandard"); }
    }

    // A raid whose boss fields colours; he plants them at his next pass standing in the middle of
    // the map (at least 15 tiles in from every edge).
    static string Plant()
    {
        foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList()) { if (!h.Health.IsDead) h.Health.Kill(); h.Destroy(); }
        var r = Game.Run("trigger raid n 8 ; formforce boss");
        if (r.Contains("planted his standard")) return r;
        string name = Regex.Match(r, @"\[colours\] (.+) \(tier \d\) fields a standard").Groups[1].Value;
        var boss = Colony.Humans().First(h => h.Nickname == name);
        foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player && h != boss).ToList()) { h.Health.Kill(); h.Destroy(); }
        boss.PositionWorld = new Vector3(Home.Width / 2f, 0, Home.Depth / 2f + 8);
        return r + Game.Run("tick 120");
    }

    [Fact]
    public void ABossPlantsHisColoursThatAreTakenOrBroughtDown()
    {
        try
        {
            var r = Plant();
            string boss = Regex.Match(r, @"\[colours\] (.+) planted his standard").Groups[1].Value;
            Assert.True(boss.Length > 0, r);
            Assert.Contains("ENEMY COLOURS — " + boss + " has planted his standard", r);
            Assert.Single(Structures("RankAndFile_EnemyStandard"));
            // (His men fall at once, so the fight costs no one.)
            foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList()) { if (!h.Health.IsDead) h.Health.Kill(); h.Destroy(); }
            Assert.Contains("(Label)\n  " + (boss + "'s colours").ToUpperInvariant(), Game.Run("tick 30", "ui"));

            // Brought down: his men waver.
            r = Game.Run("trigger smashstd", "tick 120");
            Assert.Contains(boss + "'s standard was DESTROYED — his men waver", r);
            Assert.Empty(Structures("RankAndFile_EnemyStandard"));

            // A second boss; with his men fallen, a colonist alone at it for 3 s takes it.
            r = Plant();
            boss = Regex.Match(r, @"\[colours\] (.+) planted his standard").Groups[1].Value;
            Assert.Single(Structures("RankAndFile_EnemyStandard"));
            foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList()) { if (!h.Health.IsDead) h.Health.Kill(); h.Destroy(); }
            Pawn("Cora").Combat.IsDrafted = true;
            r = Game.Run("trigger tostd Cora");
            for (int i = 0; i < 10 && !r.Contains("TROPHY"); i++) r += Game.Run("tick 120");
            Assert.Contains("[colours] CAPTURED: Cora took " + boss + "'s standard; Colours Taken ribbon", r);
            Assert.Contains("COLOURS TAKEN — Cora took " + boss + "'s standard", r);
            Assert.Contains("TROPHY — Captured colours brought home", r);
            Assert.Contains("trophy standard(s) set up near", r);
        }
        finally { CleanUp("RankAndFile_EnemyStandard", "RankAndFile_SquadStandard"); }
    }

    [Fact]
    public void ClaimsAreOneSquadPerStandardAndProjectTheAuraByTheirRadius()
    {
        var book = new StandardBook();
        Assert.True(book.Claim("s1", "3,4", out var old));
        Assert.Equal("", old);
        Assert.False(book.Claim("s2", "3,4", out _));
        Assert.True(book.Claim("s1", "9,9", out old));
        Assert.Equal("3,4", old);
        Assert.Null(book.OwnerOf("3,4"));
        Assert.True(book.Claim("s2", "3,4", out _));
        Assert.Equal(new[] { new Pos(3, 0, 4) }, book.ProjectableFor("s2", new[] { new Pos(3, 0, 4), new Pos(9, 0, 9), new Pos(20, 0, 20) }).Take(1));
        Assert.Equal(2, book.ProjectableFor("s2", new[] { new Pos(3, 0, 4), new Pos(9, 0, 9), new Pos(20, 0, 20) }).Count);
        Assert.True(book.Release("s1"));
        Assert.False(book.Release("s1"));
        Assert.Equal("4,2", StandardKey.Of(new Pos(3.6, 0, 2.5)));

        // A radius-10 aura reaches 7.5 around a standard and the full 10 around a mast.
        var men = new[] { new AuraCandidate("near", new Pos(50, 0, 7)), new AuraCandidate("far", new Pos(50, 0, 9)) };
        var std = new Pos(50, 0, 0);
        Assert.Equal(new[] { "near" }, StandardField.Members("cap", new Pos(0, 0, 0), 10, new[] { std }, men));
        Assert.Equal(new[] { "far", "near" }, StandardField.Members("cap", new Pos(0, 0, 0), 10, new[] { std }, men, _ => true).OrderBy(x => x));
        Assert.Empty(StandardField.Members("cap", new Pos(0, 0, 0), 0, new[] { std }, men));
        Assert.Equal(1.35, StructurePolicy.HqRegenFactor(true));
        Assert.Equal(1.0, StructurePolicy.HqRegenFactor(false));
    }

    [Fact]
    public void EmblemColoursParseTintAndPlace()
    {
        Assert.Equal("1E2A44", EmblemRules.CleanHex(" #1e2a44 "));
        Assert.Null(EmblemRules.CleanHex("12345G"));
        Assert.Equal((0x33 / 255d, 0x3A / 255d, 0x36 / 255d), EmblemRules.Rgb("zz", "333A36"));
        Assert.Equal((0d, 0d, 0d), EmblemRules.Rgb(null));
        Assert.Equal("FF0000", EmblemRules.Hex(1.4, -0.2, 0));
        // A tint keeps the grey's lightness: black stays dark, white saturates and clips.
        Assert.Equal((0.3, 0.15, 0d), EmblemRules.Tinted(0, 0, 0, (1, 0.5, 0)));
        Assert.Equal((1d, 0.625, 0d), EmblemRules.Tinted(1, 1, 1, (1, 0.5, 0)));
        Assert.True(EmblemRules.InTrim("border", 0.5, 0.02));
        Assert.False(EmblemRules.InTrim("none", 0.01, 0.01));
        Assert.True(EmblemRules.InTrim("Border", 0.01, 0.5));   // unknown style: the border
        Assert.Equal("border", EmblemRules.CleanTrimStyle("Border"));
        Assert.Equal(100, EmblemRules.CleanScale(0));
        Assert.Null(EmblemRules.Cycle(new[] { "a", "b" }, "b", 1));
        Assert.Equal("a", EmblemRules.Cycle(new[] { "a", "b" }, null, 1));
        Assert.Equal("b", EmblemRules.Cycle(new[] { "a", "b" }, null, -1));
        Assert.Equal("STAR", EmblemRules.Label("builtin:star"));
        Assert.Equal("MY CREST", EmblemRules.Label("user:my_crest.png"));
    }
}
