using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using Xunit;

namespace RankAndFile.Tests;

/// Saves: the 11 records through the identity bridge (the example's save and load lines), the
/// nonce and pawn-order gates, the fence without the bridge, the dev trigger file and the log.
/// Each game test saves the game first and loads that save at the end, which puts the records,
/// the colonists and the map back as they were.
public class SaveTests
{
    public SaveTests() => Game.Fresh();

    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raf-saves-" + Environment.ProcessId)).FullName;
    static string F(string name) => Path.Combine(Dir, name + ".xml");
    static string LogDir => Path.Combine(Path.GetTempPath(), "rankandfile");

    static readonly string[] Keys = { "", "rankandfile.squads", "rankandfile.foreignservice", "rankandfile.barorder", "rankandfile.combatlog",
        "rankandfile.drilled", "rankandfile.doctrines", "rankandfile.history", "rankandfile.decorations", "rankandfile.standards", "rankandfile.bounties" };

    /// The mod's slots in a save file, keyed ("" = the officer roster), without the nonce line, each
    /// "#i" pawn key replaced by the first name of the i-th pawn of the order the game's record carries.
    static Dictionary<string, string> Slots(string file)
    {
        var doc = XElement.Load(file);
        var data = doc.Element("Game")!.Elements().First();
        var names = data.Element("refs")!.Elements("ref").ToDictionary(r => (string)r.Attribute("id")!, r => (string)r.Element("First")!);
        var order = data.Element("data")!.Element("RankAndFile_Order")!.Elements("li").Select(li => names[(string)li.Attribute("ref")!]).ToList();
        return doc.Element("Mods")!.Elements("Slot").Where(s => (string)s.Attribute("mod")! == "RankAndFile").ToDictionary(
            s => (string?)s.Attribute("key") ?? "",
            s =>
            {
                var text = (string?)s.Attribute("encoding") == "base64" ? Encoding.UTF8.GetString(Convert.FromBase64String(s.Value)) : s.Value;
                Assert.StartsWith("rankandfile.order=" + (string)data.Element("data")!.Element("RankAndFile_OrderId")!, text);
                text = text[(text.IndexOf('\n') + 1)..];
                // Lines sorted: a record keyed by pawn lists them in its own order.
                return string.Join("\n", Regex.Replace(text, @"(?<!\w)#(\d+)", m => order[int.Parse(m.Groups[1].Value)]).Split('\n').OrderBy(l => l, StringComparer.Ordinal));
            });
    }

    [Fact]
    public void EveryRecordComesBackFromALoadBoundToTheSamePawns()
    {
        Game.Run("save " + F("before"));
        try
        {
            // A short fight fills the combat log; the dev lines fill the rest. The game's no-damage
            // switch keeps the colonists this test goes on with standing (who falls at close range
            // turns on the raiders' rolled traits); Ada's rifle then brings the raiders down through
            // the game's damage path.
            HealthTracker.debug_noDamage = true;
            try { Game.Run("select Ada Cora Dov", "key T", "trigger raid e 1", "tick 600"); }
            finally { HealthTracker.debug_noDamage = false; }
            var ada = Colony.Humans().First(h => Colony.NameOf(h) == "Ada");
            foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player && !h.Health.IsDead).ToList())
                h.Health.Damage(new DamageData { Amount = 200, Type = global::Dec.Database<DamageTypeDec>.Get("Bullet"), Source = (object?)ada.Inventory.PrimaryWeapon ?? ada, HitPart = "LeftLeg" });
            Game.Run("select Ada Cora Dov", "key T", "select Ada", "dev Promote selected: Serg", "dev +1000 Captaincy XP", "select Ada Cora Dov", "dev New squad from selection",
                "trigger plant Ada ; claimstd Ada ; customdoc Ada HuntingRifle 3 ; cite Ada 1 ; engage Ada ; intel 500 ; drillmark Hale 2 12",
                "select", "tick 5", "click JUMP IN", "drag Hale 'Hale' to Cora 'Cora'", "save " + F("A"));
            var loaded = Game.Run("load " + F("A"));
            foreach (var line in new[] { @"save-data loaded: [1-9]\d* officer", @"squads loaded: [1-9]", @"foreign service loaded: \d+ history line\(s\) \(existed=True", @"bar order loaded: [1-9]",
                @"combat log loaded \(existed=True", @"drill roster loaded: [1-9]", @"custom doctrines loaded: [1-9]", @"unit history loaded: [1-9]", @"decorations loaded: [1-9]",
                @"\[standards\] loaded [1-9]", @"\[bounty\] loaded: intel [1-9]\d*, [1-9] open" })
                Assert.Matches(line, loaded);
            Game.Run("save " + F("B"), "tick 130", "save " + F("C"));
            Dictionary<string, string> a = Slots(F("A")), b = Slots(F("B"));
            Assert.Equal(Keys.OrderBy(k => k), a.Keys.OrderBy(k => k));
            foreach (var k in Keys)
            {
                Assert.True(a[k].Replace('\x1f', '\n').Split('\n').Count(l => l.Length > 0) > 1, "empty record " + k + ": " + a[k]);
                Assert.Equal(a[k], b[k]);
            }
            // The claimed standard still stands a while after the load.
            Assert.Equal(a["rankandfile.standards"], Slots(F("C"))["rankandfile.standards"]);
            Assert.Contains("Ada", a[""]);
            Assert.Matches(@"\|Squad \d+\|Ada\|", a["rankandfile.squads"].Replace('\x1f', '|'));
        }
        finally { Game.Run("load " + F("before"), "select"); }
    }

    [Fact]
    public void RecordsFromAnotherSaveOrASaveWithoutThePawnOrderLoadEmpty()
    {
        Game.Run("save " + F("before2"));
        try
        {
            Game.Run("select Cora Dov", "dev New squad from selection", "save " + F("X"), "tick 1", "save " + F("Y"));
            // X's game with Y's records: the nonces differ.
            var x = XElement.Load(F("X"));
            x.Element("Mods")!.ReplaceWith(XElement.Load(F("Y")).Element("Mods"));
            x.Save(F("foreign"));
            var r = Game.Run("load " + F("foreign"));
            Assert.Equal(11, Regex.Matches(r, "does not belong to this save file").Count);
            Assert.Contains("squads loaded: 0 squad(s) (existed=True)", r);
            // A save written before the mod: no pawn order, no nonce in the game's record.
            x = XElement.Load(F("Y"));
            x.Descendants().Where(e => e.Name.LocalName.StartsWith("RankAndFile_Order")).Remove();
            x.Save(F("old"));
            r = Game.Run("load " + F("old"));
            Assert.Equal(11, Regex.Matches(r, "this save carries no Rank and File pawn order").Count);
            Assert.Contains("squads loaded: 0 squad(s) (existed=True)", r);
            Assert.Matches("squads loaded: [1-9]", Game.Run("load " + F("Y")));
        }
        finally { Game.Run("load " + F("before2"), "select"); }
    }

    [Fact]
    public void WithoutTheBridgeSavesAreRefusedAndSavedRostersAreNotRestored()
    {
        var installed = typeof(RankAndFileMod).Assembly.GetType("RankAndFile.IdentityBridge")!.GetField("_installed", BindingFlags.NonPublic | BindingFlags.Static)!;
        Game.Run("save " + F("before3"));
        try
        {
            Game.Run("select Cora Dov", "dev New squad from selection", "save " + F("bridged"));
            installed.SetValue(null, false);
            var r = Game.Run("save " + F("fenced"));
            Assert.Equal(11, Regex.Matches(r, "NotSupportedException: Rank and File: save/load is fenced off").Count);
            Assert.Empty(XElement.Load(F("fenced")).Element("Mods")!.Elements());
            r = Game.Run("load " + F("bridged"));
            Assert.Equal(11, Regex.Matches(r, "the bridge is not installed — refusing to restore it").Count);
            Assert.Contains("squads loaded: 0 squad(s) (existed=True)", r);
        }
        finally { installed.SetValue(null, true); Game.Run("load " + F("before3"), "select"); }
    }

    [Fact]
    public void TheTriggerFileRunsEachLineIsDeletedAndTheLogAndThemeDumpAreWritten()
    {
        string name = "saves-" + Guid.NewGuid().ToString("N")[..8], snap = Path.Combine(LogDir, name + ".txt"), theme = Path.Combine(LogDir, "theme_dump.txt");
        var r = Game.Run("trigger # a note ; nosuchverb ; snapshot " + name + " ; savegame " + name);
        Assert.Contains("trigger read after", r);
        Assert.False(File.Exists(Example.Trigger.FilePath));
        Assert.DoesNotContain("trigger: # a note", r);
        Assert.Contains("[dev] trigger: nosuchverb", r);
        // The snapshot stages the pawn order as a save does: each record's text, none skipped.
        Assert.DoesNotContain("no pawn order staged", r);
        Assert.Equal(11, Regex.Matches(File.ReadAllText(snap), @"=== \w+\nrankandfile\.order=[0-9a-f]{32}\nrankandfile\.").Count);
        Assert.True(File.Exists(Path.Combine(Ascent.UI.SaveMenu.SaveDir, name + ".xml")));
        // Every line goes to the console and the log file.
        var line = r.Split('\n').First(l => l.Contains("[dev] snapshot → ")).Trim();
        Assert.Contains(line["RankAndFile ".Length..], File.ReadAllText(Path.Combine(LogDir, "rankandfile.log")));
        // ModSound's log: one line per sound id in a session.
        var played = typeof(RankAndFileMod).Assembly.GetType("RankAndFile.ModSound")!.GetMethod("Played", BindingFlags.NonPublic | BindingFlags.Static)!;
        played.Invoke(null, new object[] { "RaF", name });
        played.Invoke(null, new object[] { "RaF", name });
        Assert.Single(File.ReadAllLines(Path.Combine(Path.GetTempPath(), "ashforge_sounds.log")), l => l.EndsWith(" RaF " + name));
        var before = File.Exists(theme) ? File.GetLastWriteTimeUtc(theme) : DateTime.MinValue;
        Game.Run("select Ada", "dev Dump UI theme metrics", "select");
        Assert.True(File.GetLastWriteTimeUtc(theme) > before);
    }

    [Fact]
    public void CaptainRegistryAndSquadRosterSaveTextReadsBackTheSame()
    {
        var reg = new CaptainRegistry();
        Assert.True(reg.TryPromote("p1", Rank.Sergeant, 8, false).Succeeded);
        Assert.True(reg.TryPromote("p2", Rank.Corporal, 8, false).Succeeded);
        reg.GrantXp("p1", 1234.5);
        reg.TryGet("p1", out var c);
        c.AideId = "p2"; c.SquadId = "sq1"; c.DeckSlots.Add("rally"); c.PerkIds.Add("steady"); c.RespecXpDebt = 12.5; c.RespecAt = 3.25;
        // Keys go out as "#n" and come back through the reverse map; an unmapped pawn is dropped.
        var ids = new[] { "p1", "p2" };
        Func<string, string?> toKey = id => Array.IndexOf(ids, id) is var i and >= 0 ? "#" + i : null;
        Func<string, string?> fromKey = k => k.StartsWith('#') ? ids[int.Parse(k[1..])] : null;
        var text = reg.Serialize(toKey!);
        Assert.Equal(text, CaptainRegistry.Deserialize(text, fromKey!).Serialize(toKey!));
        var back = CaptainRegistry.Deserialize(text, fromKey!);
        Assert.True(back.TryGet("p1", out var b1) && b1.Rank == Rank.Sergeant && b1.AideId == "p2" && b1.CaptaincyXp == c.CaptaincyXp);
        Assert.False(CaptainRegistry.Deserialize(reg.Serialize(id => id == "p1" ? "#0" : null), fromKey!).IsOfficer("p2"));
        Assert.Equal(0, CaptainRegistry.Deserialize("rankandfile.captains.v0\n" + text.Split('\n', 2)[1]).Count);

        var roster = new SquadRoster();
        var sq = roster.Create("Iron");
        roster.AddMember(sq.Id, "p1"); roster.AddMember(sq.Id, "p2"); roster.SetCaptain(sq.Id, "p1");
        roster.SetStance(sq.Id, Stance.Advance); roster.BindHotkey(sq.Id, 3); roster.SetCustomDoctrine(sq.Id, "cd1");
        roster.SetFlagColours(sq.Id, "#aa3311", "#ffeecc"); roster.SetEmblem(sq.Id, "wolf");
        var empty = roster.Create("Nobody");
        text = roster.Serialize(toKey!);
        var read = SquadRoster.Deserialize(text, fromKey!);
        Assert.Equal(text, read.Serialize(toKey!));
        Assert.Equal("p1", read.Get(sq.Id).CaptainId);
        Assert.Equal(sq.Id, read.SquadOf("p2")?.Id);
        Assert.Null(read.Get(empty.Id));
        // A later squad gets a fresh id, past the loaded ones.
        Assert.NotEqual(sq.Id, read.Create("New").Id);
    }
}
